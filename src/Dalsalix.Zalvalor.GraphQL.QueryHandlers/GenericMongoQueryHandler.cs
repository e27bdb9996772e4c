/*
 * Runs a paged, projected find over one entity's MongoDB collection and returns typed results.
 * HandleAsync validates the query and combines the caller's JSON filter with soft-delete,
 * row-level security and organization conditions. It optionally counts matches, then narrows the
 * requested fields to those the user's roles may read before building the projection. Full-text
 * search and case-insensitive sorting change the projection, sort and find options, and each
 * document is deserialized into the entity's runtime type from the assembly loader. The query
 * object is changed in place: ProjectedFields and, for text search, Sort are overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;
using Dalsalix.Zalvalor.GraphQL.Queries;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;
using static System.String;

namespace Dalsalix.Zalvalor.GraphQL.QueryHandlers
{
    public class GenericMongoQueryHandler : IQueryHandler<GenericMongoQuery, dynamic>
    {
        private readonly ISecurityContextProvider _securityDataProvider;
        private readonly IZalvalorMongoDbDataContextProvider _mongoRepository;
        private readonly GenericQueryValidator _validator;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        private readonly IRedisCacheStorage _redisCacheStorage;
        private readonly EntityCache entityCache;

        public GenericMongoQueryHandler(IRedisCacheStorage redisCacheStorage, ISecurityContextProvider securityDataProvider, IZalvalorMongoDbDataContextProvider mongoRepository, GenericQueryValidator validator, IAssemblyLoaderService assemblyLoaderService, EntityCache entityCache)
        {
            _redisCacheStorage = redisCacheStorage;
            _securityDataProvider = securityDataProvider;
            _mongoRepository = mongoRepository;
            _validator = validator;
            _assemblyLoaderService = assemblyLoaderService;
            this.entityCache = entityCache;
        }

        public async Task<dynamic> HandleAsync(GenericMongoQuery query)
        {
            var validationResult = _validator.Validate(query);
            if(!validationResult.IsValid)
            {
                return new QueryResponse<dynamic> { ValidationResult = validationResult };
            }
            QueryResponse<dynamic> response = new QueryResponse<dynamic>();
            var collection = _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(query.TypeName+"s");
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(query.Filter);
            
            // The soft-delete switch comes from the first PdsConfigs document; when there is none,
            // documents marked for deletion stay in the results.
            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
            {
                filter &= BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            }
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Read, _securityDataProvider.GetSecurityContext(),_securityDataProvider.GetSecurityContext().Roles.ToList());
            if (!string.IsNullOrEmpty(_securityDataProvider.GetSecurityContext().OrganizationId))
            {
                // Organization scoping is added only when the user has an OrganizationId and the
                // cached MicroservicesConfig lists this TypeName.
                var config = await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig), "");
                if (config != null && config.OrganizationalEntites != null &&
                    config.OrganizationalEntites.Contains(query.TypeName))
                {
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId",
                        _securityDataProvider.GetSecurityContext()
                            .OrganizationId);
                }
            }
            
            if (query.ReturnCount)
            {
                // CountDocuments uses the full filter without paging, so TotalCount covers every
                // matching document across all pages. It is counted before column security can
                // empty the field list.
                response.TotalCount=collection.CountDocuments(filter);
            }
            // ProjectedFields is replaced by the permitted subset before BuildProjection runs, so
            // the projection names only columns the user's roles may read.
            query.ProjectedFields=InjectColumnLevelSecurity(query, _securityDataProvider.GetSecurityContext().Roles.ToList());
            var projection = BuildProjection(query);
            
            
            // Text search has to run before Sort is deserialized below, because it rewrites
            // query.Sort so that the text score comes first.
            if (query.IsFullTextSearch)
            {
                HandleFullTextSearch(query, projection);
            }

            BsonDocument sortDocument = BsonSerializer.Deserialize<BsonDocument>(query.Sort);
            var findOptions = GetFindOptions(query);
            
            // If column security left no permitted fields, no data is fetched even when ReturnData
            // is set, but the count above is still returned.
            if (query.ReturnData && query.ProjectedFields.Any())
            {
               // Paging is 1-based: PageSize 10 and PageNumber 4 skip 30 documents and return up
               // to 10. ToEnumerable defers running the query until Data is enumerated.
               var  cursor=collection.Find(filter, findOptions).Project(projection).Sort(sortDocument).Skip(query.PageSize * (query.PageNumber - 1)).Limit(query.PageSize).ToEnumerable();
               // The CLR type is resolved from the entity metadata's full name, so results are
               // typed objects rather than raw BSON.
               var type = _assemblyLoaderService.GetType(query.EntityMeta.FullName);
               response.Data =
                   cursor.Select(item => BsonSerializer.Deserialize(item, type));
               

            }
          
           
            response.Success = true;
            return response;
        }

     

        /// <summary>
        /// Case-insensitive sorting uses an English collation at secondary strength, which compares
        /// base letters and accents but ignores case; otherwise the options are empty.
        /// </summary>
        private static FindOptions GetFindOptions(GenericMongoQuery query)
        {
            if (query.IsCaseInsensitiveSort)
            {
                return new FindOptions
                {
                    Collation = new Collation(locale: "en", strength: CollationStrength.Secondary)
                };
            }

            return new FindOptions();
        }

        private static void HandleFullTextSearch(GenericMongoQuery query, BsonDocument projection)
        {
            // Adds the textScore meta field to the projection so that results carry a score the
            // sort can use.
            projection.AddRange(new BsonDocument("score", new BsonDocument("$meta", "textScore")));
            // An empty sort "{}" becomes a score-only sort. A sort such as {'Name': 1} has its
            // braces stripped and becomes {'score': {$meta: 'textScore'}, 'Name': 1}, so score
            // ranks first and Name breaks ties.
            query.Sort= query.Sort.Equals("{}") ? "{'score': {$meta: 'textScore'}}" : "{'score': {$meta: 'textScore'}, "+ query.Sort.Replace("{",Empty).Replace("}",Empty) +"}";
        }

        private List<string> InjectColumnLevelSecurity(GenericMongoQuery query, List<string> roles)
        {
            // Permissions are read from the Redis cache, keyed by TypeName, and awaited
            // synchronously; when the entry has no Attributes, every requested field is dropped.
            var entityPermissions =_redisCacheStorage.Get<EntityColumnPermisssion>(query.TypeName, "").GetAwaiter().GetResult();
            if (entityPermissions.Attributes == null)
                return new List<string>();
            // An attribute is permitted when any of its permissions equals one of the user's
            // roles. Requested fields are then kept by exact, case-sensitive ColumnName match, in
            // the order they were requested.
            var permittedFields = entityPermissions.Attributes.Where(a => a.Permissions != null && a.Permissions.Any(p => roles.Contains(p))).ToList();
            return query.ProjectedFields.Where(f => permittedFields.Any(p => p.ColumnName == f)).ToList();
        }
        private static BsonDocument BuildProjection(GenericMongoQuery query)
        {
            Dictionary<string, int> entityProjection = new Dictionary<string, int>();
            foreach (var queryProjectedField in query.ProjectedFields)
            {
                // Field names are matched to attribute names case-insensitively. Each projected
                // field must exist in AttributeMetas or First throws, and the projection uses the
                // attribute's own spelling.
                AttributeMeta attribute = query.EntityMeta.AttributeMetas.First(p => p.Name.ToLower() == queryProjectedField.ToLower());
                // The attribute itemid maps to Mongo's _id key; naming the same attribute twice
                // makes Dictionary.Add throw.
                entityProjection.Add(attribute.Name.ToLower() == "itemid" ? "_id" : attribute.Name, 1);
            }

            return new BsonDocument(entityProjection);
        }
        
        public dynamic Handle(GenericMongoQuery query)
        {
            // Synchronous wrapper that blocks until HandleAsync finishes.
            return HandleAsync(query).GetAwaiter().GetResult();
        }

        private bool CheckConfigIfFilterIsMarkedToDeleteEnable()
        {

            FilterDefinition<PdsConfig> filter = Builders<PdsConfig>.Filter.Empty;

            PdsConfig pdsConfig = this._mongoRepository.GetTenantDataContext().GetCollection<PdsConfig>("PdsConfigs")
                .Find(filter).FirstOrDefault();
            
            if (null!=pdsConfig)
            {
                return pdsConfig.FilterIsMarkedToDelete;
                
            }

            return false;
        }
    }
}
