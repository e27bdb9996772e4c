/*
 * Applies a MongoDB update to every document of a runtime-resolved entity type that matches a
 * filter from the command, combining plain field values with optional $pull and $push operators
 * and an array filter. HandleAsync first merges the incoming fields into each document the filter
 * matches and runs base validation on every merged entity. It then checks that the caller's roles
 * may update the entity and each column touched. The filter is narrowed by row-level security and,
 * for organizational entities, by the caller's OrganizationId before UpdateManyAsync runs; a data
 * change event carrying the command is then sent to the exchange and its reply returned.
 */
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public class GenericPullUpdateCommandHandler : ICommandHandler<GenericPullUpdateCommand, GraphQlCommandResponse>
    {
        private readonly EntityCache entityCache;

        /// <summary>
        /// Names that BuildUpdatableAttributes never copies from the incoming data. Column checks
        /// treat them two ways: as incoming data keys they always pass, but as fields named in a
        /// $pull or $push query they fail. Listing LastUpdateDate and LastUpdatedBy also keeps them
        /// from being added a second time to the update dictionary, which already starts with them.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = {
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

        public ISecurityContextProvider SecurityDataProvider { get; set; }
        public IBaseEntityValidator BaseEntityValidator { get; set; }
        public RowLevelSecurityValidator RowLevelSecurityValidator { get; set; }
        public IServiceClient ZalvalorBus { get; set; }
        public IZalvalorMongoDbDataContextProvider MongoRepository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }

        public GenericPullUpdateCommandHandler(
            IRedisCacheStorage redisCacheStorage,
            IZalvalorMongoDbDataContextProvider repository,
            ISecurityContextProvider securityDataProvider,
            IBaseEntityValidator baseEntityValidator,
            RowLevelSecurityValidator rowLevelSecurityValidator,
            IServiceClient zalvalorBus,
            IAssemblyLoaderService assemblyLoaderService,
            EntityCache entityCache
            )
        {
            RedisCacheStorage = redisCacheStorage;
            SecurityDataProvider = securityDataProvider;
            BaseEntityValidator = baseEntityValidator;
            RowLevelSecurityValidator = rowLevelSecurityValidator;
            ZalvalorBus = zalvalorBus;
            MongoRepository = repository;
            AssemblyLoaderService = assemblyLoaderService;
            this.entityCache = entityCache;
        }

        /// <summary>
        /// Simulates the update on each document the filter matches and validates the outcome in
        /// update mode. The merged object holds every incoming field, plus stored fields that are
        /// neither EntityBase properties nor already present, with ItemId taken from the stored
        /// _id. For example, incoming {Name:"B"} on stored {_id:1, Name:"A", Qty:2} gives
        /// {Name:"B", ItemId:1, Qty:2}. If no document matches, an empty, valid result is returned.
        /// </summary>
        private ValidationResult ValidateAllObject(JObject EntityData, string TypeName, string Filter, Type entityType)
        {
            ValidationResult validationResult = new ValidationResult();
            var mongoCollection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(TypeName + "s");

            var filterDocument = BsonSerializer.Deserialize<BsonDocument>(Filter);
            var existingObject = mongoCollection.Find(filterDocument).ToEnumerable();
            bool hasResult = false;

            foreach (var document in existingObject)
            {
                IDictionary<string, object> mutatedObject = new ExpandoObject();

                foreach (KeyValuePair<string, JToken> field in EntityData)
                {
                    mutatedObject.Add(field.Key, field.Value);
                }

                // The stored document is round-tripped through JSON into a JObject, so its values
                // are JTokens like those of the incoming data.
                var dictionaryForJson = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(document.ToDictionary()));

                var properties = typeof(EntityBase).GetProperties();
                foreach (var property in dictionaryForJson)
                {
                    if (properties.Any(p => p.Name == property.Key) || mutatedObject.ContainsKey(property.Key) || property.Key == "_id")
                    {
                        if (property.Key != "_id")
                        {
                            continue;
                        }
                        else
                        {
                            // The stored _id overrides any ItemId sent in the incoming data.
                            mutatedObject["ItemId"] = property.Value;
                        }
                    }
                    else
                    {
                        mutatedObject.Add(property.Key, property.Value);
                    }
                    
                }
                var entity = (EntityBase)JObject.FromObject(mutatedObject).ToObject(entityType);
                ValidationResult entityValidationResult = BaseEntityValidator.IsSatisfiedby(entity, TypeName, false);

                // The first document's result is kept, and later ones replace it only while it is
                // still valid, so the first failure sticks; otherwise the last document's valid
                // result is returned.
                if (!hasResult)
                {
                    validationResult = entityValidationResult;
                    hasResult = true;
                }
                else
                    validationResult = validationResult.IsValid ? entityValidationResult : validationResult;

            }
            return validationResult;
        }

        /// <summary>
        /// Validation runs over documents matched by the command's filter as given; the row-level
        /// security and organization conditions are added only to the filter the update uses. Each
        /// failing check returns its result without writing anything.
        /// </summary>
        public async Task<GraphQlCommandResponse> HandleAsync(GenericPullUpdateCommand command)
        {
            var entityType = AssemblyLoaderService.GetType(command.TypeFullName);

            var entityObject = (EntityBase)command.EntityData.ToObject(entityType);
            var validationResult = ValidateAllObject(command.EntityData, command.TypeName, command.Filter, entityType);
            if (!validationResult.IsValid)
            {
                return new GraphQlCommandResponse(validationResult);
            }


            var authData = SecurityDataProvider.GetSecurityContext();
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = filter.InjectRowLevelSecurityFilter(PdsActionEnum.Update, authData);

            // For a caller with an OrganizationId, the filter is ANDed with an OrganizationId
            // equality only when the cached MicroservicesConfig lists this type among its
            // organizational entities; a missing config or list leaves the filter as is.
            if (!string.IsNullOrEmpty(authData.OrganizationId))
            {
                var config = await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig));
                if (config != null)
                    if (config.OrganizationalEntites != null && config.OrganizationalEntites.Contains(command.TypeName))
                        filter &= Builders<BsonDocument>.Filter.Eq("OrganizationId", authData.OrganizationId);
            }

            // Each optional query string becomes a BsonDocument, or null when empty, and a null
            // query is left out of both the column check and the update.
            var updateQuery = string.IsNullOrEmpty(command.UpdateQuery) ? null : BsonSerializer.Deserialize<BsonDocument>(command.UpdateQuery);
            var pushQuery = string.IsNullOrEmpty(command.PushQuery) ? null : BsonSerializer.Deserialize<BsonDocument>(command.PushQuery);
            var arrayFilter = string.IsNullOrEmpty(command.ArrayFilter) ? null : BsonSerializer.Deserialize<BsonDocument>(command.ArrayFilter);

            validationResult = await ValidateColumnLevelSecurity(command.TypeName, command.EntityData, authData, updateQuery, pushQuery);

            if (!validationResult.IsValid)
            {
                return new GraphQlCommandResponse(validationResult);
            }

            var updates = BuildUpdatableAttributes(authData, command, entityType, entityObject);

            await DoUpdateBasedOnFilter(command.TypeName, updates, filter, updateQuery, pushQuery, arrayFilter);

            return ZalvalorBus.SendToExchange<GraphQlCommandResponse>(GraphqlServiceConstants.GraphQlServiceExchangeName, CreateEventData(command), authData);
        }

        /// <summary>
        /// Returns a single error as soon as any check fails. First the caller needs at least one
        /// role from the entity's own permissions, and a null role list or null permission list
        /// also fails. Then every key of the incoming data must be in UpdateIgnoredPropertyNames or
        /// have a column attribute granting one of the caller's roles.
        /// </summary>
        private async Task<ValidationResult> ValidateColumnLevelSecurity(string entityType, JObject updates, SecurityContext authData, params BsonDocument[] queries)
        {
            var validationResult = new ValidationResult();
            var entityColumnPermission = await RedisCacheStorage.Get<EntityColumnPermisssion>(entityType);

            if (authData.Roles == null || entityColumnPermission.Permissions == null || !entityColumnPermission.Permissions.Any(p => authData.Roles.Contains(p)))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity", "Column level security failed"));
                return validationResult;
            }

            foreach (var propertyInfo in updates)
            {
                var columnPermission = UpdateIgnoredPropertyNames.Contains(propertyInfo.Key) || entityColumnPermission.Attributes.Any(a => a.ColumnName == propertyInfo.Key && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p)));
                
                if (!columnPermission)
                {
                    validationResult.Errors.Add(new ValidationFailure($"Don't have permission to update column {propertyInfo.Key}", "Column level security failed"));
                    return validationResult;
                }
            }

            // Field names of the $pull and $push documents are cut to their first path segment,
            // e.g. "Lines.$[l].Qty" becomes "Lines", and that column needs an attribute granting
            // one of the caller's roles; naming an ignored field such as ItemId fails.
            foreach (var column in queries.Where(query => query != null).SelectMany(query => query.Names).Select(name => name.Split('.')[0]))
            {
                if (UpdateIgnoredPropertyNames.Contains(column) || !entityColumnPermission.Attributes.Any(a => a.ColumnName == column && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure($"Don't have permission to update column {column}", "Column level security failed"));
                    return validationResult;
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Starts with LastUpdateDate set to the current UTC time and LastUpdatedBy set to the
        /// caller's user id, then adds each incoming key not in UpdateIgnoredPropertyNames. Values
        /// are read from the typed entityObject, so they carry the entity's property types rather
        /// than raw JSON; a key with no matching property is still added, with a null value.
        /// </summary>
        private static Dictionary<string, object> BuildUpdatableAttributes(
            SecurityContext authData,
            GenericPullUpdateCommand command,
            Type entityType,
            object entityObject)
        {
            var updates = new Dictionary<string, object>
            {
                { "LastUpdateDate", DateTime.UtcNow },
                { "LastUpdatedBy", authData.UserId.ToString() }
            };

            foreach (var propertyInfo in command.EntityData)
            {
                if (!UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                {
                    var value = entityType.GetProperty(propertyInfo.Key)?.GetValue(entityObject);
                    updates.Add(propertyInfo.Key, value);
                }
            }

            return updates;
        }

        /// <summary>
        /// Extends the document built from the plain field updates with $pull and $push entries
        /// when those queries are given, then runs one UpdateManyAsync on the type's collection,
        /// e.g. TypeName "Order" uses "Orders". The task is returned unawaited and awaited by
        /// HandleAsync.
        /// </summary>
        private Task DoUpdateBasedOnFilter(string entityName, IDictionary<string, object> updates, FilterDefinition<BsonDocument> filter,
                    BsonDocument updateQuery, BsonDocument pushQuery, BsonDocument arrayFilter)
        {
            var bsonDocument = GenericUpdateCommandHandler.MakeUpdatedDocument(updates);

            if (updateQuery != null)
            {
                bsonDocument.Add("$pull", updateQuery);
            }

            if (pushQuery != null)
            {
               
                bsonDocument.Add("$push", pushQuery);
            }

            var mongoCollection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s");

            if (arrayFilter != null)
            {
                // The array filter, when present, is passed as the only entry of
                // UpdateOptions.ArrayFilters.
                UpdateOptions updateOptions = new UpdateOptions()
                {
                    ArrayFilters = new List<ArrayFilterDefinition>() { new BsonDocumentArrayFilterDefinition<BsonDocument>(arrayFilter) }
                };

                return mongoCollection.UpdateManyAsync(filter, bsonDocument, updateOptions);
            }

            return mongoCollection.UpdateManyAsync(filter, bsonDocument);
        }

        /// <summary>
        /// The event type is the type name plus ".Updated", and the whole command is serialized as
        /// its payload.
        /// </summary>
        private static GraphQlDataChangeEvent CreateEventData(GenericPullUpdateCommand command)
        {
            return new GraphQlDataChangeEvent
            {
                EventType = command.TypeName + ".Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command)
            };
        }

        /// <summary>
        /// Only the async path is supported.
        /// </summary>
        public GraphQlCommandResponse Handle(GenericPullUpdateCommand command)
        {
            throw new NotSupportedException();
        }
    }
}
