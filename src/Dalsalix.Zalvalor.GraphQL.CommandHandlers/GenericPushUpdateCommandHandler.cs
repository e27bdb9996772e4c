/*
 * Applies one filtered bulk update to a tenant's MongoDB collection for an entity type loaded at
 * runtime, then publishes a change event on the service bus. HandleAsync first validates every
 * stored document matched by the raw filter, merged with the incoming data. It then narrows the
 * filter with row-level security and, where configured, the caller's organization, and checks
 * column permissions on every written field and query key. Only after that does it build the
 * update from plain field values, optional $set and $push queries and an optional array filter.
 * The collection name is always the type name plus "s", both when validating and when updating.
 */
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.Infrastructure;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Validators;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public class GenericPushUpdateCommandHandler : ICommandHandler<GenericPushUpdateCommand, GraphQlCommandResponse>
    {
        /// <summary>
        /// Incoming fields with these names are never written and are skipped by the per-field
        /// permission loop, but naming one in an UpdateQuery or PushQuery key fails the permission
        /// check. Skipping LastUpdateDate and LastUpdatedBy also keeps BuildUpdatableAttributes
        /// from adding a key it already set, which would make Dictionary.Add throw.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = new string[]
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

        public ISecurityContextProvider SecurityDataProvider { get; set; }
        public IBaseEntityValidator BaseEntityValidator { get; set; }
        public RowLevelSecurityValidator RowLevelSecurityValidator { get; set; }
        public IServiceClient ZalvalorBus { get; set; }
        public IZalvalorMongoDbDataContextProvider MongoRepository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }
        /// <summary>
        /// Read only to get the MicroservicesConfig that lists organization-scoped entity types.
        /// </summary>
        private readonly EntityCache entityCache;

        public GenericPushUpdateCommandHandler(
            IRedisCacheStorage redisCacheStorage,
            IZalvalorMongoDbDataContextProvider repository,
            ISecurityContextProvider securityDataProvider,
            IBaseEntityValidator baseEntityValidator,
            RowLevelSecurityValidator rowLevelSecurityValidator,
            IServiceClient zalvalorBus,
            IAssemblyLoaderService assemblyLoaderService,
            EntityCache entityCache)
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

        public async Task<GraphQlCommandResponse> HandleAsync(GenericPushUpdateCommand command)
        {
            var entityType = AssemblyLoaderService.GetType(command.TypeFullName);
            // Typed from the incoming data alone; BuildUpdatableAttributes reads its property
            // values so that written values take the entity's property types.
            var entityObject = (EntityBase)command.EntityData.ToObject(entityType);
            // Validation runs against the raw command filter, before any security narrowing, and
            // an invalid result stops the handler before anything is written.
            var validate = ValidateAllObject(command.EntityData, command.TypeName, command.Filter, entityType);
  
            if (!validate.IsValid)
            {
                return new GraphQlCommandResponse(validate);
            }

            var authData = this.SecurityDataProvider.GetSecurityContext();

            // Row-level security clauses for the Update action are combined into the parsed
            // filter, so documents the caller may not update are not matched.
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Update, authData);

            // Matching is limited to the caller's organization only when the caller has one and
            // the type is listed in OrganizationalEntites; a missing config or list adds no
            // restriction.
            if (!string.IsNullOrEmpty(authData.OrganizationId))
            {
                var microservicesConfig = await entityCache.Get<MicroservicesConfig>(typeof(MicroservicesConfig).Name, string.Empty);
                if (microservicesConfig != null && microservicesConfig.OrganizationalEntites != null && microservicesConfig.OrganizationalEntites.Contains(command.TypeName))
                {
                    filter &= Builders<BsonDocument>.Filter.Eq("OrganizationId", authData.OrganizationId);
                }
            }

            var permissionValidate = await ValidateColumnLevelSecurity(command.TypeName, command.EntityData, authData, command.UpdateQuery, command.PushQuery);

            if (!permissionValidate.IsValid)
            {
                return new GraphQlCommandResponse(permissionValidate);
            }

            var updates = BuildUpdatableAttributes(authData, command, entityType, entityObject);

            // The update is awaited before the event is sent, so a throwing update sends no event;
            // the matched count is not checked, so the event is also sent when nothing matched.
            await DoUpdateBasedOnFilter(command, updates, filter);

            return ZalvalorBus
                    .SendToExchange<GraphQlCommandResponse>(
                        GraphqlServiceConstants.GraphQlServiceExchangeName,
                        CreateEventData(command),
                        authData);
        }

        /// <summary>
        /// Returns the first failing result, or the last result when every document passes; with no
        /// matched documents it returns a new, empty ValidationResult.
        /// </summary>
        private ValidationResult ValidateAllObject(JObject EntityData, string TypeName, string Filter, Type entityType)
        {
            var validate = new ValidationResult();
            var filterCollection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(TypeName + "s");
            var filter = BsonSerializer.Deserialize<BsonDocument>(Filter);
            var entityData = filterCollection.Find(filter).ToEnumerable();
            var hasResult = false;

            foreach (var item in entityData)
            {
                // Incoming fields go in first so that they win over stored values of the same
                // name.
                IDictionary<string, object> itemToUpdate = new System.Dynamic.ExpandoObject();
                foreach (var data in EntityData)
                {
                    itemToUpdate.Add(data.Key, data.Value);
                }

                var dataItem = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(item.ToDictionary()));

                PropertyInfo[] properties = typeof(EntityBase).GetProperties();
                foreach (var property in dataItem)
                {
                    // A stored field is copied only if it is neither an EntityBase property nor
                    // supplied, while "_id" is always copied as ItemId. Example: stored {_id:X,
                    // Name:"a", Price:5} with incoming {Price:7} gives {Price:7, Name:"a",
                    // ItemId:X}, assuming Name and Price are not EntityBase properties. An
                    // incoming ItemId is overwritten here by the stored _id.
                    if ((!properties.Any(p => p.Name == property.Key) && !itemToUpdate.ContainsKey(property.Key)) || property.Key == "_id")
                    {
                        itemToUpdate[property.Key == "_id" ? "ItemId" : property.Key] = property.Value;
                    }
                }
                var entityObject = (EntityBase)JObject.FromObject(itemToUpdate).ToObject(entityType);

                var entityValidationResult = BaseEntityValidator.IsSatisfiedby(entityObject, TypeName, false);

                if (!hasResult)
                {
                    validate = entityValidationResult;
                    hasResult = true;
                }
                else
                {
                    validate = validate.IsValid ? entityValidationResult : validate;
                }
            }
            return validate;
        }

        /// <summary>
        /// Checks three layers in order and stops at the first failure with a single error:
        /// entity-level roles, each non-ignored incoming field, then each top-level field named in
        /// the queries.
        /// </summary>
        private async Task<ValidationResult> ValidateColumnLevelSecurity(string entityType, JObject updates, SecurityContext authData, params string[] queries)
        {
            ValidationResult validationResult = new ValidationResult();
            var entityColumnPermission = await RedisCacheStorage.Get<EntityColumnPermisssion>(entityType);

            // The caller passes if any of their roles is in the entity's permission list; null
            // roles or a null list deny.
            if (authData.Roles == null || entityColumnPermission.Permissions == null
                || !entityColumnPermission.Permissions.Any(p => authData.Roles.Contains(p)))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity", "Column level security failed"));
                return validationResult;
            }

            foreach (var propertyInfo in updates)
            {
                if (UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                    continue;

                // A field passes only if an attribute with the same column name grants one of the
                // caller's roles.
                if (!entityColumnPermission.Attributes.Any(a =>
                    a.ColumnName == propertyInfo.Key && a.Permissions != null &&
                    a.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure("Don't have permission to update column " + propertyInfo.Key, "Column level security failed"));
                    return validationResult;
                }
            }

            // Query keys are cut at the first dot, so "Lines.$.Qty" is checked as column "Lines";
            // blank queries are skipped.
            foreach (var column in queries.Where(query => !string.IsNullOrWhiteSpace(query))
                         .SelectMany(query => BsonSerializer.Deserialize<BsonDocument>(query).Names).Select(name => name.Split('.')[0]))
            {
                if (UpdateIgnoredPropertyNames.Contains(column) || !entityColumnPermission.Attributes.Any(a =>
                    a.ColumnName == column && a.Permissions != null &&
                    a.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure("Don't have permission to update column " + column, "Column level security failed"));
                    return validationResult;
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Starts with the audit stamps, then maps each non-ignored incoming key to the value read
        /// by reflection from the typed entity. A key with no matching property, since GetProperty
        /// is case-sensitive, is written as null.
        /// </summary>
        private static Dictionary<string, object> BuildUpdatableAttributes(
            SecurityContext authData,
            GenericPushUpdateCommand command,
            Type entityType,
            object entityObject)
        {
            var updatedAttributes = new Dictionary<string, object>
            {
                {
                    "LastUpdateDate",
                    DateTime.UtcNow
                },
                {
                    "LastUpdatedBy",
                    authData.UserId.ToString()
                }
            };

            foreach (var propertyInfo in command.EntityData)
            {
                if (UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                    continue;

                var value = entityType.GetProperty(propertyInfo.Key)?.GetValue(entityObject);
                updatedAttributes.Add(propertyInfo.Key, value);
            }

            return updatedAttributes;
        }

        /// <summary>
        /// The update document allows duplicate names, so each field contributes its own "$set" or
        /// "$addToSet" element, and the query-derived "$set" and "$push" are appended as further
        /// elements, not merged.
        /// </summary>
        private Task DoUpdateBasedOnFilter(
            GenericPushUpdateCommand command,
            IDictionary<string, object> updates,
            FilterDefinition<BsonDocument> filter)
        {
            var document = MakeUpdatedDocument(updates);
            bool hasArrayFilter = !string.IsNullOrWhiteSpace(command.ArrayFilter);

            if (!string.IsNullOrWhiteSpace(command.UpdateQuery))
            {
                document.Add("$set", MakeUpdateQueryBsonDocument(command.UpdateQuery, command.TypeFullName, hasArrayFilter));
            }

            if (!string.IsNullOrWhiteSpace(command.PushQuery))
            {
                document.Add("$push", MakePushQueryBsonDocument(command.PushQuery, command.TypeFullName, hasArrayFilter));
            }

            var persistenceCollection = MongoRepository.GetTenantDataContext()
                .GetCollection<BsonDocument>(command.TypeName + "s");

            if (hasArrayFilter)
            {
                // A single array filter parsed from the ArrayFilter JSON.
                var arrayFilters = new List<ArrayFilterDefinition>
                {
                    new BsonDocumentArrayFilterDefinition<BsonDocument>(BsonSerializer.Deserialize<BsonDocument>(command.ArrayFilter))
                };
                UpdateOptions updateOptions = new UpdateOptions();
                updateOptions.ArrayFilters = arrayFilters;
                return persistenceCollection
                    .UpdateManyAsync(filter, document, updateOptions);
            }
            return persistenceCollection
                    .UpdateManyAsync(filter, document);           
        }

        /// <summary>
        /// With an array filter the query is used verbatim. Otherwise positional keys of the form
        /// "parent.$.field" are collected, wrapped as a one-element list under parent and
        /// deserialized into the entity type, so values are converted to the child property types.
        /// The child is then serialized back, and the keys are renamed to their positional form.
        /// Any exception, or an empty result, falls back to the raw query.
        /// </summary>
        private BsonDocument MakeUpdateQueryBsonDocument(string query, string typeFullName, bool hasArrayFilter)
        {
            if (hasArrayFilter)
            {
                return BsonSerializer.Deserialize<BsonDocument>(query);
            }

            try
            {
                var entityType = AssemblyLoaderService.GetType(typeFullName);
                var parsedQuery = JObject.Parse(query);
                Dictionary<string, object> attributes = new Dictionary<string, object>();
                string parent = string.Empty;

                foreach (var item in parsedQuery)
                {
                    if (item.Value != null && item.Key.Contains(".$."))
                    {
                        // Each positional key overwrites parent, so the last such key decides it.
                        // A query with no positional key leaves parent empty; GetProperty("") then
                        // yields null, the dereference throws, and the catch returns the raw
                        // query.
                        var column = item.Key.Split(".$.");
                        parent = column[0];
                        attributes.Add(column[1], item.Value);
                    }
                }
                Dictionary<string, IEnumerable<Dictionary<string, object>>> parentUpdate = new Dictionary<string, IEnumerable<Dictionary<string, object>>>();
                parentUpdate.Add(parent, new Dictionary<string, object>[] { attributes });

                var token = JObject.Parse(JsonConvert.SerializeObject(parentUpdate));
                var entity = token.ToObject(entityType);
                var doc = new BsonDocument(true);

                foreach (var item in token)
                {
                    // The token has one key, so doc becomes the first list element serialized to
                    // BSON; the "_t" discriminator is dropped.
                    doc = ((IEnumerable<object>)entityType.GetProperty(item.Key).GetValue(entity)).FirstOrDefault().ToBsonDocument();
                    doc.Remove("_t");
                }

                // Each collected field present in the serialized child is re-added as
                // "parent.$.field" and its plain key removed, e.g. Qty becomes "Lines.$.Qty".
                foreach (var key in attributes.Keys)
                {
                    if (!doc.Contains(".$."))
                    {
                        if (doc.Contains(key))
                        {
                            doc.Add(parent + ".$." + key, doc.GetValue(key));
                        }
                        doc.Remove(key);
                    }
                }
                return doc.Any() ? doc : BsonSerializer.Deserialize<BsonDocument>(query);
            }
            catch { return BsonSerializer.Deserialize<BsonDocument>(query); }
        }

        /// <summary>
        /// Like MakeUpdateQueryBsonDocument, but every top-level key is a list property. Example:
        /// {"Lines": {"_id": "a", "Qty": 2}} becomes {"Lines": [{"ItemId": "a", "Qty": 2}]}, is
        /// typed through the entity, and pushes the first element serialized without "_t".
        /// </summary>
        private BsonDocument MakePushQueryBsonDocument(string query, string typeFullName, bool hasArrayFilter)
        {
            if (hasArrayFilter)
            {
                return BsonSerializer.Deserialize<BsonDocument>(query);
            }

            try
            {
                var entityType = AssemblyLoaderService.GetType(typeFullName);
                // Renames _id keys (optionally quoted, followed by a colon) to ItemId, so they
                // bind to the entity's ItemId property during deserialization.
                var parsedQuery = JObject.Parse(Regex.Replace(query, @"\b_id\b(?=['""]?\s*:)", "ItemId"));
                Dictionary<string, object> attributes = new Dictionary<string, object>();

                foreach (var item in parsedQuery)
                {
                    attributes.Add(item.Key, new IEnumerable<dynamic>[] { item.Value });
                }

                var token = JObject.Parse(JsonConvert.SerializeObject(attributes));
                var entity = token.ToObject(entityType);
                var pushDoc = new BsonDocument(true);

                foreach (var item in token)
                {
                    var doc = ((IEnumerable<object>)entityType.GetProperty(item.Key).GetValue(entity)).FirstOrDefault().ToBsonDocument();
                    doc.Remove("_t");
                    pushDoc.Add(item.Key, doc);
                }
                return pushDoc.Any() ? pushDoc : BsonSerializer.Deserialize<BsonDocument>(query);
            }
            catch { return BsonSerializer.Deserialize<BsonDocument>(query); }
        }

        /// <summary>
        /// Chooses the operator per value. Values from non-System namespaces go through
        /// ConvertBsonDocument under $set, generic collections and arrays go under $addToSet, and
        /// everything else, including null, goes under $set. "Tags" is always replaced through
        /// $set, never added to.
        /// </summary>
        private BsonDocument MakeUpdatedDocument(IDictionary<string, object> updates)
        {
            BsonDocument doc = new BsonDocument(true);

            foreach (var update in updates)
            {
                var nameSpace = update.Value == null ? null : update.Value.GetType().Namespace;
                var type = update.Value == null ? null : update.Value.GetType();
                BsonDocument bson = new BsonDocument();
                var isGeneric = update.Value != null && (type != null && type.IsArray);

                // The lowercase "system" prefix check treats any type outside System namespaces as
                // a custom type.
                if (nameSpace != null && !nameSpace.ToLower().StartsWith("system"))
                {
                    bson = ConvertBsonDocument<BsonDocument>(update);

                }
                else if (nameSpace == "System.Collections.Generic")
                {
                    isGeneric = true;
                    bson = ConvertBsonDocument<BsonArray>(update, isGeneric);
                }
                else
                {
                    var value = update.Value != null ? BsonValue.Create(update.Value) : BsonNull.Value;
                    // A primitive array such as string[] is wrapped in $each so that its elements
                    // are added one by one, e.g. {"$addToSet": {"Codes": {"$each": ["a","b"]}}}.
                    bson = isGeneric && update.Key != "Tags" ? new BsonDocument(update.Key, new BsonDocument("$each", value)) : new BsonDocument(update.Key, value);
                }

                doc.Add(!isGeneric || update.Key == "Tags" ? "$set" : "$addToSet", bson);
            }
            return doc;
        }

        /// <summary>
        /// Takes the "_v" element of the value's object-typed BSON serialization; when that throws,
        /// it round-trips the value through JSON into T, wrapping it in $each for collections.
        /// </summary>
        private static BsonDocument ConvertBsonDocument<T>(KeyValuePair<string, object> update, bool isGeneric = false) where T : BsonValue
        {
            try
            {
                return new BsonDocument(update.Key, update.Value.ToBsonDocument().AsBsonValue["_v"]);
            }
            catch {
                var serialized = BsonSerializer.Deserialize<T>(JsonConvert.SerializeObject(update.Value));
                return isGeneric ? new BsonDocument(update.Key, new BsonDocument("$each", serialized)) : new BsonDocument(update.Key, serialized);
            }
        }

        /// <summary>
        /// The event type is the type name plus ".Updated", e.g. "Order.Updated", and the payload
        /// is the whole command serialized to JSON.
        /// </summary>
        private GraphQlDataChangeEvent CreateEventData(GenericPushUpdateCommand command)
        {
            return new GraphQlDataChangeEvent
            {
                EventType = command.TypeName + ".Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command)
            };
        }
    }
}
