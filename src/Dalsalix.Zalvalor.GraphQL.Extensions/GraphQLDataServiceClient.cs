/*
 * Gives callers read and write access to tenant-scoped MongoDB collections, each named after an
 * entity type name plus "s". Every read (count, exists, query, aggregate, get item) parses a JSON
 * filter string into a BSON document, wraps it with a row-level security condition for the Read
 * action from the current security context, and runs it against that collection. Writes never
 * touch the database here; they pack type names, filter and data into command objects for the
 * injected handlers and return only the handler's error messages. Query also narrows the requested
 * projection to columns the caller's roles may see, using permissions cached in Redis.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.GraphQL.Abstractions;
using Dalsalix.Zalvalor.GraphQL.CommandHandlers;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.Infrastructure;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.GraphQL.Extensions
{
    /// <summary>
    /// Entity names given as strings resolve to CLR types through the assembly loader service,
    /// while generic overloads take Name and FullName straight from T.
    /// </summary>
    public class GraphQLDataServiceClient : IGraphQLDataServiceClient
    {
        /// <summary>
        /// Used only to look up cached column permissions, keyed by entity type name, when
        /// projecting fields in Query.
        /// </summary>
        private readonly IRedisCacheStorage redisCacheStorage;
        /// <summary>
        /// Write operations are delegated to these handlers; this class builds their commands and
        /// copies back ErrorMessages only.
        /// </summary>
        private readonly GenericInsertCommandHandler genericInsertCommandHandler;
        private readonly GenericDeleteCommandHandler genericDeleteCommandHandler;
        private readonly GenericUpdateCommandHandler genericUpdateCommandHandler;
        private readonly GenericPushUpdateCommandHandler genericPushUpdateCommandHandler;
        private readonly GenericPullUpdateCommandHandler genericPullUpdateCommandHandler;
        private readonly ChangeSecurityPermissionCommandHandler changeSecurityPermissionCommandHandler;

        /// <summary>
        /// The security context is fetched on every call rather than stored, so each operation sees
        /// the caller's current identity and roles.
        /// </summary>
        private readonly ISecurityContextProvider securityContextProvider;
        /// <summary>
        /// Supplies the tenant database that each read takes its collection from.
        /// </summary>
        private readonly IZalvalorMongoDbDataContextProvider zalvalorMongoDbDataContextProvider;
        private readonly IAssemblyLoaderService assemblyLoaderService;
        /// <summary>
        /// All dependencies come from the caller; none are checked for null here.
        /// </summary>
        public GraphQLDataServiceClient(IRedisCacheStorage redisCacheStorage,IAssemblyLoaderService assemblyLoaderService,
            ISecurityContextProvider securityContextProvider, 
            GenericInsertCommandHandler genericInsertCommandHandler,
            GenericDeleteCommandHandler genericDeleteCommandHandler,
            GenericUpdateCommandHandler genericUpdateCommandHandler,
            GenericPushUpdateCommandHandler genericPushUpdateCommandHandler,
            GenericPullUpdateCommandHandler genericPullUpdateCommandHandler, IZalvalorMongoDbDataContextProvider zalvalorMongoDbDataContextProvider, ChangeSecurityPermissionCommandHandler changeSecurityPermissionCommandHandler)
        {
            this.redisCacheStorage = redisCacheStorage;
            this.assemblyLoaderService = assemblyLoaderService;
            this.securityContextProvider = securityContextProvider;
            this.genericInsertCommandHandler = genericInsertCommandHandler;
            this.genericDeleteCommandHandler = genericDeleteCommandHandler;
            this.genericUpdateCommandHandler = genericUpdateCommandHandler;
            this.genericPushUpdateCommandHandler = genericPushUpdateCommandHandler;
            this.genericPullUpdateCommandHandler = genericPullUpdateCommandHandler;
            this.zalvalorMongoDbDataContextProvider = zalvalorMongoDbDataContextProvider;
            this.changeSecurityPermissionCommandHandler = changeSecurityPermissionCommandHandler;
        }

        /// <summary>
        /// The filter must be valid JSON for a BSON document or deserialization throws before any
        /// query runs. For a type named Order the count runs on "Orders"; the plural is just the
        /// name plus "s", so Category maps to "Categorys".
        /// </summary>
        public Task<long> CountAsync<T>(string filter)
        {
            var builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter<BsonDocument>(
                BsonSerializer.Deserialize<BsonDocument>(filter),
                PdsActionEnum.Read,
                this.securityContextProvider.GetSecurityContext(),
                this.securityContextProvider.GetSecurityContext().Roles.ToList());

            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(typeof(T).Name + "s");


            return collection.CountDocumentsAsync(builder);
        }

        /// <summary>
        /// True when at least one document matches the filter after the row-level security
        /// condition is added, so documents the caller cannot read do not count.
        /// </summary>
        public Task<bool> ExistsAsync<T>(string filter)
        {
            var builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter<BsonDocument>(
                BsonSerializer.Deserialize<BsonDocument>(filter),
                PdsActionEnum.Read,
                this.securityContextProvider.GetSecurityContext(),
                this.securityContextProvider.GetSecurityContext().Roles.ToList());

            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(typeof(T).Name + "s");

            return collection.Find(builder).AnyAsync();
        }
        /// <summary>
        /// The collection name comes from the string as given, so its casing must match the stored
        /// collection name; no type lookup is needed for a pure existence check.
        /// </summary>
        public Task<bool> ExistsAsync(string entityName, string filter)
        {
            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s");
            var builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter<BsonDocument>(
                BsonSerializer.Deserialize<BsonDocument>(filter),
                PdsActionEnum.Read,
                this.securityContextProvider.GetSecurityContext(),
                this.securityContextProvider.GetSecurityContext().Roles.ToList());

            return collection.Find(builder).AnyAsync();
        }

        /// <summary>
        /// TypeName comes from the static type T, not the runtime type of record. If T does not
        /// derive from EntityBase, the "as" cast yields null and the command carries no entity
        /// data.
        /// </summary>
        public async Task<Abstractions.Response> InsertAsync<T>(T record)
        {
            var result = await this.genericInsertCommandHandler.HandleAsync(new GenericInsertCommand {
                EntityData = record as EntityBase,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }
        /// <summary>
        /// With a null or empty entityName the record's runtime type names the command, so a null
        /// item then throws on GetType; otherwise the type resolved by name is used, which may
        /// differ from the item's runtime type.
        /// </summary>
        public async Task<Abstractions.Response> InsertAsync(object item, string entityName = null)
        {
            var entityType = string.IsNullOrEmpty(entityName) ? item.GetType() : GetEntityType(entityName);
            var result = await this.genericInsertCommandHandler.HandleAsync(new GenericInsertCommand
            {
                EntityData = item as EntityBase,
                TypeName = entityType.Name,
                TypeFullName = entityType.FullName
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }

        /// <summary>
        /// The filter string is forwarded unparsed; this method adds no security condition, leaving
        /// that to the delete handler.
        /// </summary>
        public async Task<Abstractions.Response> DeleteAsync<T>(string filter)
        {
            var result = await this.genericDeleteCommandHandler.HandleAsync(new GenericDeleteCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }
       
        /// <summary>
        /// Builds a MongoDB inclusion projection as JSON. For ["ItemId", "Name"] it yields
        /// {"_id":1,"ItemId":1,"Name":1}; an empty list yields {"_id":1}, so the result always
        /// selects at least the id.
        /// </summary>
        static string BuildProjection(IEnumerable<string> projectedFields) 
        {
            var dict = new Dictionary<string, int>();
            foreach(var field in projectedFields)
            {
                // "itemid" in any casing also pulls in Mongo's "_id"; a second such field, or any
                // repeated name, makes Dictionary.Add throw ArgumentException.
                if(field.Equals("itemid",StringComparison.InvariantCultureIgnoreCase))
                {
                    dict.Add("_id", 1);
                }
                dict.Add(field, 1);
            }
            if (dict.Count == 0)
            {
                dict.Add("_id", 1);
            }
            return JsonConvert.SerializeObject(dict);
        }

        /// <summary>
        /// Entries with null values are dropped, so this path cannot set a field to null. For
        /// {Status: "Done", Note: null} the handler receives only {"Status":"Done"}.
        /// </summary>
        public async Task<Abstractions.Response> UpdateAsync<T>(IDictionary<string, object> updates, string filter)
        {
            var jObject = new JObject();

            foreach (var item in updates)
            {
                if(item.Value != null)
                {
                    // JToken.FromObject serializes each value with Newtonsoft's default settings,
                    // so nested objects become nested JSON.
                    jObject.Add(item.Key, JToken.FromObject(item.Value));
                }
                
            }

            var result = await this.genericUpdateCommandHandler.HandleAsync(new GenericUpdateCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName,
                EntityData = jObject
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }
        /// <summary>
        /// Same null-dropping conversion as the generic overload, but the command's type names come
        /// from the type resolved by entityName.
        /// </summary>
        public async Task<Abstractions.Response> UpdateAsync(string entityName, IDictionary<string, object> updates, string filter)
        {
            var jObject = new JObject();

            foreach (var item in updates)
            {
                if (item.Value != null)
                {
                    jObject.Add(item.Key, JToken.FromObject(item.Value));
                }

            }

            var entityType = GetEntityType(entityName);
            var result = await this.genericUpdateCommandHandler.HandleAsync(new GenericUpdateCommand
            {
                Filter = filter,
                TypeName = entityType.Name,
                TypeFullName = entityType.FullName,
                EntityData = jObject
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }
        /// <summary>
        /// The update, push and array-filter strings pass through unchanged for the push handler to
        /// interpret; only the updates dictionary is converted to JSON here.
        /// </summary>
        public async Task<Abstractions.Response> PushUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter)
        {
            var jObject = new JObject();

            foreach (var item in updates)
            {
                if (item.Value != null)
                {
                    jObject.Add(item.Key, JToken.FromObject(item.Value));
                }

            }

            var result = await this.genericPushUpdateCommandHandler.HandleAsync(new GenericPushUpdateCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName,
                EntityData = jObject,
                UpdateQuery = UpdateQuery,
                PushQuery = PushQuery,
                ArrayFilter = ArrayFilter
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }

        /// <summary>
        /// Builds the same command shape as PushUpdateAsync, including a PushQuery value, but sends
        /// it to the pull handler.
        /// </summary>
        public async Task<Abstractions.Response> PullUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter)
        {
            var jObject = new JObject();

            foreach (var item in updates)
            {
                if (item.Value != null)
                {
                    jObject.Add(item.Key, JToken.FromObject(item.Value));
                }

            }

            var result = await this.genericPullUpdateCommandHandler.HandleAsync(new GenericPullUpdateCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName,
                EntityData = jObject,
                UpdateQuery = UpdateQuery,
                PushQuery = PushQuery,
                ArrayFilter = ArrayFilter
            });

            return new Abstractions.Response
            {
                ErrorMessages = result.ErrorMessages
            };
        }

        /// <summary>
        /// Returns the subset of requested fields that the given roles may read. The Redis lookup
        /// is awaited synchronously, blocking the calling thread. With no cached entry or no
        /// attributes the result is empty, and BuildProjection then projects only "_id".
        /// </summary>
        private IEnumerable<string> InjectColumnLevelSecurity<T>(IEnumerable<string> projectedFields, List<string> roles)
        {
            var entityAttributes = this.redisCacheStorage.Get<EntityColumnPermisssion>(typeof(T).Name, "").GetAwaiter().GetResult();
            if(entityAttributes?.Attributes == null)
            {
                return new List<string>();
            }

            // An attribute counts when any of its permissions matches a role exactly. Roles
            // ["Admin"] with Name allowed for Admin and Price for Sales turn requested [Name,
            // Price] into [Name].
            var permittedFields = entityAttributes.Attributes.Where(a => a.Permissions != null && a.Permissions.Any(p => roles.Contains(p)));

            // Column names are compared case-sensitively, so a requested field survives only if
            // its spelling matches a cached ColumnName exactly.
            return projectedFields.Where(f => permittedFields.Any(p => p.ColumnName == f));
        }
        /// <summary>
        /// Steps run in order: row-level filter, column-filtered projection, sort, then paging.
        /// pageNumber is 1-based; page 3 with size 20 skips 40 documents and returns at most 20.
        /// </summary>
        public IEnumerable<T> Query<T>(IEnumerable<string> fields, string filter, string sort, int pageNumber, int pageSize)
        {
            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(typeof(T).Name + "s");
            FilterDefinition<BsonDocument> builder = BsonSerializer.Deserialize<BsonDocument>(filter);
            builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                builder,
                PdsActionEnum.Read,
                this.securityContextProvider.GetSecurityContext(),
                this.securityContextProvider.GetSecurityContext().Roles.ToList());

            // The sort string is always parsed, so it must be valid JSON even when no ordering is
            // wanted.
            var sortDocument = BsonSerializer.Deserialize<BsonDocument>(sort);
            
            var projection = BuildProjection(InjectColumnLevelSecurity<T>(fields, this.securityContextProvider.GetSecurityContext().Roles.ToList()));
            var bsonDocuments = collection
                .Find(builder)
                .Project(projection)
                .Sort(sortDocument)
                .Skip(pageSize * (pageNumber - 1))
                .Limit(pageSize)
                .ToEnumerable();

            // The cursor is streamed and each document is deserialized only as the result is
            // enumerated, so the database work happens when the caller iterates, not when Query
            // returns. Fields left out of the projection keep their default values in T.
            return bsonDocuments.Select(item => BsonSerializer.Deserialize<T>(item));
        }

        /// <summary>
        /// Pipeline order is match, group, optional sort, skip, limit; sort and paging therefore
        /// apply to grouped results, and T must match the group stage's output shape rather than
        /// the stored documents.
        /// </summary>
        public IEnumerable<T> AggregateQuery<T>(IEnumerable<string> fields, string filter, string group, string sort, int pageNumber, int pageSize)
        {
            FilterDefinition<BsonDocument> builder = BsonSerializer.Deserialize<BsonDocument>(filter);
            var securityContext = this.securityContextProvider.GetSecurityContext();
            builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                builder,
                PdsActionEnum.Read,
                securityContext,
                securityContext.Roles.ToList());

            // Same 1-based paging as Query: page 2 with size 10 gives an offset of 10.
            var pageOffset = pageSize * (pageNumber - 1);

            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>($"{typeof(T).Name}s");
            var aggregation =  collection
                .Aggregate()
                .Match(builder)
                .Group(BsonDocument.Parse(group));

            // Unlike Query, a null or empty sort is allowed and simply leaves the grouped results
            // unsorted.
            if (!String.IsNullOrEmpty(sort))
            { 
                aggregation = aggregation.Sort(BsonDocument.Parse(sort));
            }

            aggregation = aggregation.Skip(pageOffset).Limit(pageSize);


            var bsonDocuments = aggregation.ToEnumerable();

            return bsonDocuments.Select(document => BsonSerializer.Deserialize<T>(document));
        }
        /// <summary>
        /// Each sequence is copied to an array for the command, so a null sequence throws
        /// ArgumentNullException before the handler is called.
        /// </summary>
        public async Task<Abstractions.Response> ChangeSecurityPermissionAsync<T>(IEnumerable<string> idsAllowedToDelete, IEnumerable<string> idsAllowedToRead, IEnumerable<string> idsAllowedToUpdate, IEnumerable<string> rolesAllowedToDelete, IEnumerable<string> rolesAllowedToRead, IEnumerable<string> rolesAllowedToUpdate, string filter, string referenceId, bool isArchiveRequired)
        {
            var result = await changeSecurityPermissionCommandHandler.HandleAsync(new ChangeSecurityPermissionCommand {
                EntityFullName = typeof(T).FullName,
                EntityName = typeof(T).Name,
                Filter = filter,
                IdsAllowedToDelete = idsAllowedToDelete.ToArray(),
                IdsAllowedToRead = idsAllowedToRead.ToArray(),
                IdsAllowedToUpdate = idsAllowedToUpdate.ToArray(),
                IsArchiveRequired = isArchiveRequired,
                ReferenceId = referenceId,
                RolesAllowedToDelete = rolesAllowedToDelete.ToArray(),
                RolesAllowedToRead = rolesAllowedToRead.ToArray(),
                RolesAllowedToUpdate = rolesAllowedToUpdate.ToArray()
            });

            return new Abstractions.Response {
                ErrorMessages = result.ErrorMessages
            };
        }

        /// <summary>
        /// Resolves a name to a CLR type through the assembly loader; insert, update and the
        /// untyped GetItem overload depend on it.
        /// </summary>
        public Type GetEntityType(string entityName)
        {
            return this.assemblyLoaderService.GetEntityType(entityName);
        }
        /// <summary>
        /// Returns the first readable match in the collection's natural order, since no sort is
        /// applied, or default(T) when nothing matches.
        /// </summary>
        public async Task<T> GetItem<T>(string filter)
        {
            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(typeof(T).Name + "s");
            FilterDefinition<BsonDocument> builder = BsonSerializer.Deserialize<BsonDocument>(filter);
            builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                builder,
                PdsActionEnum.Read,
                this.securityContextProvider.GetSecurityContext(),
                this.securityContextProvider.GetSecurityContext().Roles.ToList());

            var obj = await collection.Find(builder).FirstOrDefaultAsync();

            return obj == null ? default : BsonSerializer.Deserialize<T>(obj);
        }

        /// <summary>
        /// The document is fetched before the type is resolved; with no match the result is null,
        /// and otherwise it is deserialized into the type found for entityName.
        /// </summary>
        public async Task<object> GetItem(string entityName, string filter)
        {
            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s");
            FilterDefinition<BsonDocument> builder = BsonSerializer.Deserialize<BsonDocument>(filter);
            builder = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                builder,
                PdsActionEnum.Read,
                this.securityContextProvider.GetSecurityContext(),
                this.securityContextProvider.GetSecurityContext().Roles.ToList());

            var obj = await collection.Find(builder).FirstOrDefaultAsync();

            var entityType = GetEntityType(entityName);
            return obj == null ? null : BsonSerializer.Deserialize(obj, entityType); 
        }
    }
}
