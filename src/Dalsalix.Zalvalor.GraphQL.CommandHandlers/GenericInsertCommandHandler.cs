/*
 * Inserts one entity of a type chosen at runtime: the command's type name is resolved to a CLR
 * type, the entity data is converted to that type, and default values and row-level security data
 * are injected. Before anything is saved, HandleAsync runs row-level security and base validation
 * on the command data. It then walks nested objects and lists so that each tagged root entity
 * inside is validated too. Only when both passes succeed is the entity saved to the type's
 * collection, a change log written to ChangeLogs, and a data change event sent to the exchange,
 * whose reply becomes the response.
 */
using FluentValidation.Results;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public class GenericInsertCommandHandler : ICommandHandler<GenericInsertCommand, GraphQlCommandResponse>
    {
        private readonly ILogger<GenericInsertCommandHandler> _logger;
        /// <summary>
        /// Audit, ownership and permission property names whose non-list values are not descended
        /// into during child validation; the list is built once per handler in the constructor.
        /// </summary>
        private readonly IList<string> propertiesNotToBeConsidered;

        private readonly IRepository _repository;
        private readonly DefaultValueInjection _defaultValueInjection;
        private readonly RowLevelSecurityInjection _rowLevelSecurityInjection;
        private readonly IBaseEntityValidator _baseEntityValidator;
        private readonly IZalvalorRootEntityBaseValidator _rootEntityValidator;
        private readonly RowLevelSecurityValidator _rowLevelSecurityValidator;
        private readonly IServiceClient _serviceClient;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        private readonly ISecurityContextProvider _securityDataProvider;


        public GenericInsertCommandHandler(ILogger<GenericInsertCommandHandler> logger, IZalvalorRootEntityBaseValidator rootEntityValidator, IRepository repository, IAssemblyLoaderService assemblyLoaderService, DefaultValueInjection defaultValueInjection, RowLevelSecurityInjection rowLevelSecurityInjection, IBaseEntityValidator baseEntityValidator, RowLevelSecurityValidator rowLevelSecurityValidator, IServiceClient zalvalorBus, ISecurityContextProvider securityContextProvider)
        {
            _logger = logger;
            _rootEntityValidator = rootEntityValidator;
            _assemblyLoaderService = assemblyLoaderService;
            _defaultValueInjection = defaultValueInjection;
            _rowLevelSecurityInjection = rowLevelSecurityInjection;
            _repository = repository;
            _baseEntityValidator = baseEntityValidator;
            _rowLevelSecurityValidator = rowLevelSecurityValidator;
            _serviceClient = zalvalorBus;
            _securityDataProvider = securityContextProvider;
            propertiesNotToBeConsidered = GetPropertiesNotToBeConsidered();
        }

        /// <summary>
        /// Row-level security for an insert of TypeName is checked first, and a failure is returned
        /// as is without running base validation. Otherwise the result comes from the base entity
        /// validator, run in insert mode on the command's entity data.
        /// </summary>
        public ValidationResult Validate(GenericInsertCommand command)
        {
            var rowLevelSecurityValidatorModel = new RowLevelSecurityValidatorModel { EntityName = command.TypeName, CommandType = CommandType.InsertCommand };
            var rowLevelSecurityValidation = _rowLevelSecurityValidator.Validate(rowLevelSecurityValidatorModel);
            if (!rowLevelSecurityValidation.IsValid)
            {
                return rowLevelSecurityValidation;
            }

            return _baseEntityValidator.IsSatisfiedby(command.EntityData, command.TypeName, true);
        }

        /// <summary>
        /// Goes through each top-level property of the command data and descends into lists, and
        /// into non-null values whose type name has no "System." in it and whose property name is
        /// not excluded. The first invalid result stops the loop and is returned; if none fails, an
        /// empty, valid result is returned.
        /// </summary>
        public ValidationResult ValidateChild(GenericInsertCommand command)
        {
            ValidationResult validationResult = new ValidationResult();
            PropertyInfo[] properties = command.EntityData.GetType().GetProperties();
            foreach (PropertyInfo propertyInfo in properties)
            {
                try
                {
                    object value = propertyInfo.GetValue(command.EntityData);
                    // The IList test comes first, so lists are walked even under excluded names: a
                    // string[] Tags value is descended into, but its strings stop at the "System."
                    // check in ValidateAllChild.
                    if (value is IList || (!propertiesNotToBeConsidered.Contains(propertyInfo.Name) && value != null && !value.GetType().FullName.Contains("System.")))
                    {
                        _logger.LogInformation("Validating -1- " + JsonConvert.SerializeObject(value));
                        validationResult = ValidateAllChild(validationResult, value, true);

                    }

                    if (!validationResult.IsValid)
                    {
                        return validationResult;
                    }

                }
                catch (NullReferenceException ex)
                {
                    // A NullReferenceException while handling one property, for example from an
                    // object with no Tags property in ValidateAllChild, is logged and the loop
                    // goes on to the next property, so that property adds no failure.
                    _logger.LogInformation("NullReferenceException -1- " + JsonConvert.SerializeObject(ex));
                }

            }

            return new ValidationResult();
        }

        /// <summary>
        /// A root entity is validated itself, then lists are walked item by item and other
        /// non-"System." objects property by property, with the same filters as ValidateChild. The
        /// incoming validationResult is passed through unchanged when nothing below is a root
        /// entity, and the first invalid result found anywhere is returned at once.
        /// </summary>
        private ValidationResult ValidateAllChild(ValidationResult validationResult, object obj, bool isInsert)
        {
            _logger.LogWarning("------------------------------ " + JsonConvert.SerializeObject(obj));
            if (typeof(ZalvalorRootEntityBase).IsAssignableFrom(obj.GetType()))
            {
                // A root entity whose Tags is null or empty returns a valid result straight away,
                // so neither it nor anything nested in it is checked; the cast expects Tags to
                // hold a string[].
                var childTags = obj.GetType().GetProperties().FirstOrDefault(prop => prop.Name == "Tags").GetValue(obj);
                if (childTags == null || ((string[])childTags).Length == 0)
                {
                    return new ValidationResult();
                }

                _logger.LogInformation("Actual Validating " + JsonConvert.SerializeObject(obj));
                // Defaults are injected before validation, and the validator receives the object
                // under its runtime type name.
                obj = _defaultValueInjection.Inject((ZalvalorRootEntityBase)obj);
                validationResult = _rootEntityValidator.IsSatisfiedby((ZalvalorRootEntityBase)obj, obj.GetType().Name, isInsert);

                if (!validationResult.IsValid)
                {
                    return validationResult;
                }
            }
            if (obj is IList)
            {
                foreach (var item in (IList)obj)
                {
                    if (item == null) continue;
                    validationResult = ValidateAllChild(validationResult, item, isInsert);

                    if (!validationResult.IsValid)
                    {
                        return validationResult;
                    }
                }
            }
            else
            {
                // Types whose full name contains "System." (string, int, DateTime and the like)
                // are treated as leaves and not examined.
                if (!obj.GetType().FullName.Contains("System."))
                {
                    PropertyInfo[] properties = obj.GetType().GetProperties();
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        object value = propertyInfo.GetValue(obj);

                        if (value is IList || (value != null &&
                            !propertiesNotToBeConsidered.Contains(propertyInfo.Name) && !value.GetType().FullName.Contains("System.")))
                        {
                            _logger.LogInformation("Validating -2- " + JsonConvert.SerializeObject(value));
                            validationResult = ValidateAllChild(validationResult, value, isInsert);

                            if (!validationResult.IsValid)
                            {
                                return validationResult;
                            }
                        }
                    }
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Validate and ValidateChild read command.EntityData, while the converted and injected
        /// entityObject is what gets saved. Nothing is written unless both validation passes
        /// succeed.
        /// </summary>
        public async Task<GraphQlCommandResponse> HandleAsync(GenericInsertCommand command)
        {
            var type = _assemblyLoaderService.GetType(command.TypeFullName);

            // Round-tripping through JObject converts the loosely shaped entity data to the
            // resolved type; the cast requires that type to derive from EntityBase.
            var entityObject = (EntityBase)JObject.FromObject(command.EntityData).ToObject(type);

            _defaultValueInjection.Inject(entityObject);

            _rowLevelSecurityInjection.Inject(entityObject);

            var validationResult = Validate(command);

            if (!validationResult.IsValid)
            {
                return new GraphQlCommandResponse(validationResult);
            }

            var childValidationResult = ValidateChild(command);
            if (!childValidationResult.IsValid)
            {
                return new GraphQlCommandResponse(childValidationResult);
            }

            // The collection name is the type name plus "s", e.g. TypeName "Order" saves to
            // "Orders".
            await _repository.SaveAsync(entityObject, command.TypeName + "s");
            var securityContext = _securityDataProvider.GetSecurityContext();

            // The change log is built from the tenant, type name, new ItemId, the command and the
            // saved entity together with the caller's user and language, marked with the insert
            // flag, and is saved only after the entity itself.
            var changeLogs = ChangeLogs.Inserted(securityContext.TenantId, command.TypeName, entityObject.ItemId, command, entityObject, securityContext.UserId, securityContext.Language, entityObject, GraphqlServiceConstants.INSERT_FLAG);

            await _repository.SaveAsync(changeLogs, "ChangeLogs");

            // The response returned to the caller is the reply to the data change event sent on
            // the GraphQL service exchange.
            return _serviceClient.SendToExchange<GraphQlCommandResponse>(GraphqlServiceConstants.GraphQlServiceExchangeName, GraphQlDataChangeEventCreator.CreateEventData(entityObject, command), securityContext);
        }

        /// <summary>
        /// Only the async path is supported.
        /// </summary>
        public GraphQlCommandResponse Handle(GenericInsertCommand command)
        {
            throw new NotSupportedException();
        }

        private static List<string> GetPropertiesNotToBeConsidered()
        {
            return new List<string>
            {
                "RolesAllowedToRead",
                "IdsAllowedToRead",
                "RolesAllowedToWrite",
                "IdsAllowedToWrite",
                "RolesAllowedToUpdate",
                "IdsAllowedToUpdate",
                "RolesAllowedToDelete",
                "IdsAllowedToDelete",
                "CreatedBy",
                "CreateDate",
                "ItemId",
                "Language",
                "LastUpdateDate",
                "LastUpdatedBy",
                "Tags",
                "TenantId",
                "IsMarkedToDelete"
            };
        }        
    }
}
