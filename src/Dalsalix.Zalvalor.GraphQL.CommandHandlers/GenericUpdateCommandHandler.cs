/*
 * Applies a filtered update to documents of an entity type resolved at runtime in a tenant's
 * MongoDB collection, then publishes change events. HandleAsync first validates each matched
 * document merged with the incoming data. It then narrows the filter with row-level security and,
 * for organizational entities, the caller's OrganizationId, checks column-level permissions, and
 * builds a $set/$inc update. Before the update runs, a change log is saved only when the filter
 * matches exactly one document. After the update, an EntityUpdated event goes to the change
 * observer queue, and the response from the exchange send is returned; the response and validation
 * types below convert FluentValidation failures into the service's own shape.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Events;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommandResponse = Dalsalix.Zalvalor.Infrastructure.CommandResponse;
using SecurityContext = Dalsalix.Zalvalor.Infrastructure.SecurityContext;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    /// <summary>
    /// Every field is set once in the constructor, so the handler keeps no per-command state
    /// between calls.
    /// </summary>
    public class GenericUpdateCommandHandler : ICommandHandler<GenericUpdateCommand, GraphQlCommandResponse>
    {
        private readonly ISecurityContextProvider _securityDataProvider;
        private readonly IServiceClient _zalvalorBus;
        private readonly IZalvalorMongoDbDataContextProvider _mongoRepository;
        private readonly IRedisCacheStorage _redisCacheStorage;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        /// <summary>
        /// Read for the MicroservicesConfig that lists which entity types are scoped to an
        /// organization.
        /// </summary>
        private readonly EntityCache entityCache;

        private readonly IRepository _repository;

        public GenericUpdateCommandHandler(IRedisCacheStorage redisCacheStorage,
            IZalvalorMongoDbDataContextProvider repository,
            ISecurityContextProvider securityDataProvider,
            IBaseEntityValidator baseEntityValidator,
            IServiceClient zalvalorBus,
            IAssemblyLoaderService assemblyLoaderService, IRepository mainRepository,
            EntityCache entityCache)
        {
            _redisCacheStorage = redisCacheStorage;
            _securityDataProvider = securityDataProvider;
            _baseEntityValidator = baseEntityValidator;
            _zalvalorBus = zalvalorBus;
            _mongoRepository = repository;
            _repository = mainRepository;
            _assemblyLoaderService = assemblyLoaderService;
            this.entityCache = entityCache;
        }

        public async Task<GraphQlCommandResponse> HandleAsync(GenericUpdateCommand command)
        {
            // The type is loaded by full name so the JSON payload becomes the concrete EntityBase
            // subtype; its typed property values are what later go into the $set.
            Type entityType = _assemblyLoaderService.GetType(command.TypeFullName);

            EntityBase entityObject = (EntityBase)command.EntityData.ToObject(entityType);

            // Runs against the command's filter as given, before the security clauses below are
            // added, and any failure ends the command early.
            ValidationResult result = ValidateAllObject(command.EntityData, command.TypeName, command.Filter, entityType);

            if (!result.IsValid) return new GraphQlCommandResponse(result);

            SecurityContext authData = _securityDataProvider.GetSecurityContext();

            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            // Row-level security for the update action is merged into the caller's filter, so
            // documents the caller may not update are left out of both the change log count and
            // the update.
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                filter, PdsActionEnum.Update, authData);

            // The OrganizationId clause is ANDed on only when the caller has an organization, the
            // config exists and it lists this type name; otherwise the filter is left as it was.
            if (!string.IsNullOrEmpty(authData.OrganizationId))
            {
                var msConfig = await entityCache.Get<MicroservicesConfig>(typeof(MicroservicesConfig).Name, "");
                if (msConfig != null && msConfig.OrganizationalEntites != null && msConfig.OrganizationalEntites.Contains(command.TypeName))

                    filter &= Builders<BsonDocument>.Filter.Eq("OrganizationId", authData.OrganizationId);
            }

            // An empty IncQuery means no $inc; the resulting null is skipped by the column check
            // below.
            BsonDocument incQuery = string.IsNullOrEmpty(command.IncQuery)
                ? null
                : BsonSerializer.Deserialize<BsonDocument>(command.IncQuery);

            // Permissions are checked for the fields being set and for the top-level fields named
            // in the $inc document.
            var validationResult = await ValidateColumnLevelSecurity(command.TypeName, command.EntityData, authData, incQuery);

            if (validationResult.IsValid == false)
            {
                return new GraphQlCommandResponse(validationResult);
            }

            Dictionary<string, object> updates = BuildUpdatableAttributes(authData, command, entityType, entityObject);

            // The update is awaited before any event is sent, so if it throws, no events go out.
            await DoUpdateBasedOnFilter(command.TypeName, updates, filter, incQuery, entityType, command);

            _zalvalorBus.SendToQueue<GraphQlCommandResponse>(GraphqlServiceConstants.GraphqlChangeObserverQueueName,
                CreateChangeObserverEventData(updates, command), authData);
            // The caller gets whatever the exchange send returns, not a response built here.
            return _zalvalorBus.SendToExchange<GraphQlCommandResponse>(GraphqlServiceConstants.GraphQlServiceExchangeName,
                GraphQlDataChangeEventCreator.CreateEventData(command), authData);
        }

        /// <summary>
        /// Audit, ownership and identity fields: they are dropped from $set and skipped by the data
        /// column check, but naming one in $inc is rejected. Listing LastUpdateDate and
        /// LastUpdatedBy here also stops BuildUpdatableAttributes from adding those keys twice,
        /// which Dictionary.Add would throw on.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames =
        {
            "ItemId",
            "RolesAllowedToRead",
            "IdsAllowedToRead",
            "RolesAllowedToWrite",
            "IdsAllowedToWrite",
            "RolesAllowedToUpdate",
            "IdsAllowedToUpdate",
            "RolesAllowedToDelete",
            "IdsAllowedToDelete",
            "CreateDate",
            "CreatedBy",
            "Language",
            "TenantId",
            "LastUpdateDate",
            "LastUpdatedBy"
        };

        /// <summary>
        /// Validates the result of applying EntityData to each document the filter matches in the
        /// collection named TypeName plus "s". The first failing result is kept, and later results
        /// only replace one that is still valid. With no matches, the empty result is returned, and
        /// it counts as valid.
        /// </summary>
        private ValidationResult ValidateAllObject(JObject EntityData, string TypeName, string Filter, Type entityType)
        {
            ValidationResult result = new ValidationResult();
            IMongoCollection<BsonDocument> collection =
                _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(TypeName + "s");

            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(Filter);
            IEnumerable<BsonDocument> documents = collection.Find(filter).ToEnumerable();

            var hasResult = false;
            foreach (var document in documents)
            {
                // Incoming values go in first, so they win over stored ones.
                IDictionary<string, object> mergedData = new ExpandoObject();

                foreach (var item in EntityData)
                {
                    mergedData.Add(item.Key, item.Value);
                }

                var bsonObj = document.ToDictionary();

                // Round-tripping through JSON turns the BSON dictionary into a JObject whose keys
                // can be compared with property names.
                var serializedStr = JsonConvert.SerializeObject(bsonObj);

                JObject jobj = JsonConvert.DeserializeObject<JObject>(serializedStr);

                var properties = typeof(EntityBase).GetProperties();

                foreach (var property in jobj)
                {
                    // && binds tighter than ||, so a stored field is copied when it is neither an
                    // EntityBase property nor already in the incoming data, and _id is always
                    // copied as ItemId. E.g. stored {_id: X, Title: "old", Price: 5} with incoming
                    // {Title: "new"} gives {Title: "new", ItemId: X, Price: 5} when Price is not
                    // on EntityBase.
                    if (!properties.Any(p => p.Name == property.Key) && !mergedData.ContainsKey(property.Key) ||
                        property.Key == "_id")
                    {
                        mergedData[property.Key == "_id" ? "ItemId" : property.Key] = property.Value;
                    }
                }


                EntityBase entityToValidate = (EntityBase)JObject.FromObject(mergedData).ToObject(entityType);
                ValidationResult entityValidationResult =
                    _baseEntityValidator.IsSatisfiedby(entityToValidate, TypeName, false);
                if (hasResult == false)
                {
                    result = entityValidationResult;
                    hasResult = true;
                }
                else
                {
                    // Keeps an earlier failure; otherwise takes this document's result.
                    result = result.IsValid == false ? result : entityValidationResult;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks role permissions from the cached EntityColumnPermisssion for the type and returns
        /// on the first failure, so at most one error is ever reported.
        /// </summary>
        private async Task<ValidationResult> ValidateColumnLevelSecurity(string entityType, JObject updates,
            SecurityContext authData, params BsonDocument[] queries)
        {
            ValidationResult validationResult = new ValidationResult();

            var allowedColumns = await _redisCacheStorage.Get<EntityColumnPermisssion>(entityType, "");

            // Entity-level gate: the caller needs at least one role that appears in the type's
            // Permissions before any column is considered.
            if (authData.Roles == null || allowedColumns.Permissions == null ||
                !allowedColumns.Permissions.Any(p => authData.Roles.Contains(p)))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity",
                    "Column level security failed"));
                return validationResult;
            }


            foreach (var propertyInfo in updates)
            {
                // Each incoming field not in the ignored list needs a column entry with the same
                // name whose Permissions share a role with the caller.
                if (!UpdateIgnoredPropertyNames.Contains(propertyInfo.Key)
                    && !allowedColumns.Attributes.Any(ep =>
                        ep.ColumnName == propertyInfo.Key && ep.Permissions != null &&
                        ep.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure(
                        "Don't have permission to update column " + propertyInfo.Key,
                        "Column level security failed"));
                    return validationResult;
                }
            }

            // $inc paths are cut to their top-level name, e.g. "Stats.Views" becomes "Stats".
            // Unlike the loop above, a name in the ignored list fails here instead of being
            // skipped.
            foreach (var column in queries.Where(query => query != null).SelectMany(query => query.Names).Select(name => name.Split('.')[0]))
            {
                if (UpdateIgnoredPropertyNames.Contains(column)
                    || !allowedColumns.Attributes.Any(ep =>
                        ep.ColumnName == column && ep.Permissions != null &&
                        ep.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure(
                        "Don't have permission to update column " + column,
                        "Column level security failed"));
                    return validationResult;
                }
            }

            return validationResult;
        }


        /// <summary>
        /// Starts with the audit fields, then adds each non-ignored incoming key with its value
        /// read from the typed entity object, so values carry the entity's property types. A key
        /// with no matching public property is set to null.
        /// </summary>
        private static Dictionary<string, object> BuildUpdatableAttributes(SecurityContext authData,
            GenericUpdateCommand command, Type entityType, object entityObject)
        {
            Dictionary<string, object> updates = new Dictionary<string, object>
            {
                {"LastUpdateDate", DateTime.UtcNow},
                {"LastUpdatedBy", authData.UserId.ToString()}
            };

            foreach (var propertyInfo in command.EntityData)
            {
                if (!UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                {
                    var value = entityType.GetProperty(propertyInfo.Key)
                        ?.GetValue(entityObject, null);


                    updates.Add(propertyInfo.Key, value);
                }
            }

            return updates;
        }

        private Task DoUpdateBasedOnFilter(string entityName, IDictionary<string, object> updates,
            FilterDefinition<BsonDocument> filter, BsonDocument incQuery, Type entityType, GenericUpdateCommand command)
        {
            // The $inc part, when present, sits beside the $set elements in one update document.
            BsonDocument update = MakeUpdatedDocument(updates);
            if (incQuery != null)
            {
                update.Add("$inc", incQuery);
            }

            IMongoCollection<BsonDocument> collection =
                _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s");

            // The count covers every match, but the change log is written only for a single match,
            // while UpdateManyAsync below still updates all matches.
            var filteredItemsCount = collection.Find(filter).CountDocuments();

            if (filteredItemsCount == 1)
            {
                var itemToBeUpdated = (EntityBase)BsonSerializer.Deserialize(collection
                        .Find(filter).FirstOrDefault(), entityType);

                var authData = _securityDataProvider.GetSecurityContext();
                // The incoming data is converted to the entity type again so the log holds it in
                // the same typed form as the stored item.
                var changeLogs = ChangeLogs.Updated(authData.TenantId, entityName, itemToBeUpdated.ItemId,
                    JsonConvert.DeserializeObject(JsonConvert.SerializeObject(command.EntityData),
                    _assemblyLoaderService.GetType(command.TypeFullName))
                    , itemToBeUpdated, authData.UserId, authData.Language, itemToBeUpdated, GraphqlServiceConstants.UPDATE_FLAG, "");
                changeLogs.CommandString = JsonConvert.SerializeObject(command.EntityData);
                // Saved synchronously, so the log is stored before the update is issued.
                _repository.SaveAsync(changeLogs, "ChangeLogs").GetAwaiter().GetResult();
            }

            // Returned without awaiting; HandleAsync awaits it.
            return collection.UpdateManyAsync(filter, update);
        }

        /// <summary>
        /// The document allows duplicate names so each field gets its own "$set" element; with
        /// duplicates off, the second Add would throw. E.g. {Title: "a", Qty: 2} yields {$set:
        /// {Title: "a"}, $set: {Qty: 2}}.
        /// </summary>
        internal static BsonDocument MakeUpdatedDocument(IDictionary<string, object> updates)
        {
            BsonDocument update = new BsonDocument(true);
            foreach (KeyValuePair<string, object> item in updates)
            {
                BsonDocument bsonFieldUpdate = new BsonDocument();
                if (item.Value == null)
                {
                    bsonFieldUpdate = new BsonDocument(item.Key, BsonValue.Create(item.Value));
                }
                else
                {
                    var nameSpace = item.Value.GetType().Namespace;
                    var valueType = item.Value.GetType();
                    // The namespace prefix is compared case-insensitively. Values from
                    // System.Collections.Generic go through the BsonArray conversion, and other
                    // system types such as string, int or DateTime go straight to
                    // BsonValue.Create.
                    if (nameSpace.ToLower().StartsWith("system"))
                    {
                        bsonFieldUpdate = nameSpace == "System.Collections.Generic"
                            ? ConvertBsonDocument<BsonArray>(item)
                            : new BsonDocument(item.Key, BsonValue.Create(item.Value));
                    }
                    else
                    {
                        // An array's Namespace is that of its element type, so int[] takes the
                        // system branch above, and only arrays of non-system types reach here.
                        bsonFieldUpdate =
                            valueType.IsArray ? ConvertBsonDocument<BsonValue>(item) : ConvertBsonDocument<BsonDocument>(item);
                    }
                }

                update.Add("$set", bsonFieldUpdate);
            }

            return update;
        }

        /// <summary>
        /// First tries the "_v" element of the value's BSON document form. If anything there
        /// throws, the value is serialized to JSON with Newtonsoft and parsed back as T; e.g. a
        /// List&lt;string&gt; of "a" and "b" becomes the BsonArray ["a","b"].
        /// </summary>
        static BsonDocument ConvertBsonDocument<T>(KeyValuePair<string, object> update) where T : BsonValue
        {
            try
            {
                return new BsonDocument(update.Key,
                    update.Value.ToBsonDocument().AsBsonValue["_v"]);
            }
            catch
            {
                var bsonValue = BsonSerializer.Deserialize<T>( 
                    JsonConvert.SerializeObject(update.Value));
                return new BsonDocument(update.Key, bsonValue);
            }
        }

        /// <summary>
        /// Carries the computed updates, audit fields included, plus the raw Filter and IncQuery
        /// strings rather than the security-narrowed filter.
        /// </summary>
        private static EntityUpdated CreateChangeObserverEventData(Dictionary<string, object> updates,
            GenericUpdateCommand command)
        {
            return new EntityUpdated
            {
                AfterUpdate = updates,
                EntityName = command.TypeName,
                EntityFullName = command.TypeFullName,
                Filter = command.Filter,
                IncQuery = command.IncQuery,
            };
        }

        private readonly IBaseEntityValidator _baseEntityValidator;
    }

    /// <summary>
    /// The FluentValidation constructor passes failures to the base CommandResponse, and Result is
    /// always empty.
    /// </summary>
    public class GraphQlCommandResponse : CommandResponse
    {
        public GraphQlCommandResponse()
        {
        }

        public GraphQlCommandResponse(ValidationResult validationResult) : base(validationResult)
        {
        }

        public bool Success => StatusCode.Equals(CommandResponseStatusCodeEnum.Success);

        /// <summary>
        /// Null when there are no error messages.
        /// </summary>
        public string ErrorMessage => ErrorMessages.FirstOrDefault();
        public ZalvalorValidationResult ValidationResult => Errors.ToZalvalorValidationResult();

        public IEnumerable<object> Result => Enumerable.Empty<object>();
    }

    public static class FluentValidationExtensions
    {
        /// <summary>
        /// A null input gives an empty result, which is valid; otherwise each failure's message,
        /// property, code and resource name are copied in order.
        /// </summary>
        public static ZalvalorValidationResult ToZalvalorValidationResult(this ValidationResult validationResult)
        {
            var zalvalorValidationResult = new ZalvalorValidationResult();

            if (validationResult == null)
            {
                return zalvalorValidationResult;
            }

            foreach (ValidationFailure validationFailure in validationResult.Errors)
            {
                zalvalorValidationResult.AddError(validationFailure.ErrorMessage, validationFailure.PropertyName,
                    validationFailure.ErrorCode, validationFailure.ResourceName);
            }

            return zalvalorValidationResult;
        }
    }

    public class ZalvalorValidationResult
    {
        public List<ZalvalorValidationFailure> Errors { get; set; }

        public ZalvalorValidationResult()
        {
            Errors = new List<ZalvalorValidationFailure>();
        }

        /// <summary>
        /// Stores the given list itself, so later changes to that list show up in this result.
        /// </summary>
        public ZalvalorValidationResult(List<ZalvalorValidationFailure> errors)
        {
            Errors = errors;
        }

        public void AddError(string errorMessage, string propertyName = "", string errorCode = "",
            string resourceName = "")
        {
            Errors.Add(new ZalvalorValidationFailure
            {
                ErrorMessage = errorMessage,
                PropertyName = propertyName,
                ErrorCode = errorCode,
                ResourceName = resourceName
            });
        }

        /// <summary>
        /// Joins messages with ",\n", e.g. "A" and "B" give "A,\nB". A separator is added only once
        /// the builder holds text, so leading empty messages add none.
        /// </summary>
        public override string ToString()
        {
            var errors = new System.Text.StringBuilder();
            foreach (ZalvalorValidationFailure error in Errors)
            {
                if (!string.IsNullOrEmpty(errors.ToString()))
                {
                    errors.Append(",\n");
                }

                errors.Append(error.ErrorMessage);
            }

            return errors.ToString();
        }

        /// <summary>
        /// Valid exactly when no error has been added.
        /// </summary>
        public bool IsValid => !Errors.Any();
    }

    public class ZalvalorValidationFailure
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string PropertyName { get; set; }
        public string ResourceName { get; set; }

        public ZalvalorValidationFailure()
        {
        }
    }
}
