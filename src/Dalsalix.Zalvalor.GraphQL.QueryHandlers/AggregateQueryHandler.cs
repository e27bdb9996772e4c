/*
 * Runs a paged MongoDB aggregation over one entity's collection. It validates the query and builds
 * a match filter from the caller's JSON, adding row-level security, soft-delete and organization
 * conditions. It then matches, optionally unwinds, groups, optionally sorts, counts and pages. The
 * security context and tenant data context come from injected providers, and the soft-delete
 * switch is read from the tenant's PdsConfigs collection on every call. Results come back in a
 * QueryResponse whose Success stays false when validation fails.
 */
using System.Threading.Tasks;
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Queries;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Linq;
using MongoDB.Bson.Serialization;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.QueryHandlers
{
    public class AggregateQueryHandler:IQueryHandler<AggregateQuery,dynamic>
    {
        private readonly IZalvalorMongoDbDataContextProvider _repository;
        private readonly ISecurityContextProvider _securityDataProvider;
        private readonly AggregateQueryValidator _zalvalorValidator;
        private readonly EntityCache entityCache;
        
        public AggregateQueryHandler(IZalvalorMongoDbDataContextProvider repository, ISecurityContextProvider securityDataProvider, AggregateQueryValidator zalvalorValidator, EntityCache entityCache)
        {
            _repository = repository;
            _securityDataProvider = securityDataProvider;
            _zalvalorValidator = zalvalorValidator;
            this.entityCache = entityCache;
        }

        public async Task<dynamic> HandleAsync(AggregateQuery query)
        {
            
            // Validation runs first; an invalid query returns a response that carries only the
            // ValidationResult, with Success left false and no database access.
            ValidationResult validationResult = _zalvalorValidator.Validate(query);
            if (!validationResult.IsValid)
            {
                return new QueryResponse<dynamic> { ValidationResult = validationResult };
            }
            QueryResponse<dynamic> response=new QueryResponse<dynamic>();
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(query.Filter);
            var unwind = (FieldDefinition<BsonDocument>)query.Unwind;


            var securityContext = _securityDataProvider.GetSecurityContext();
            // Row-level security for the Read action is merged into the caller's filter, using the
            // roles of the current security context.
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Read, securityContext, securityContext.Roles.ToList());

            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
            {
                filter &= BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            }
            if (!string.IsNullOrEmpty(_securityDataProvider.GetSecurityContext().OrganizationId))
            {
                // Organization scoping applies only when the user has an OrganizationId and the
                // cached MicroservicesConfig lists this entity name; a missing config or list
                // leaves the filter unscoped.
                var config = await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig), "");
                if (config != null && config.OrganizationalEntites != null &&
                    config.OrganizationalEntites.Contains(query.EntityName))
                {
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId",
                        _securityDataProvider.GetSecurityContext()
                            .OrganizationId);
                }
            }
            // Pages are 1-based: with PageSize 20 and PageNumber 3, skip is 20 * 2 = 40, so groups
            // 41 to 60 are returned.
            var skip = query.PageSize * (query.PageNumber - 1);
            // The collection name is the entity name plus "s", so entity Order reads the
            // collection Orders.
            var collection = _repository.GetTenantDataContext().GetCollection<BsonDocument>(query.EntityName+"s");
            var aggregateFluent = collection.Aggregate().Match(filter);
            if (!string.IsNullOrEmpty(query.Unwind))
            {
                aggregateFluent = aggregateFluent.Unwind(unwind);
                
            }
            // Group is always applied, parsed from the query's JSON, so every later stage works on
            // grouped documents rather than raw ones.
            aggregateFluent = aggregateFluent.Group(BsonDocument.Parse(query.Group));
            if (!string.IsNullOrEmpty(query.Sort))
            {
                aggregateFluent = aggregateFluent.Sort(BsonDocument.Parse(query.Sort));
            }

            if (query.ReturnCount)
            {
                // The count is taken after grouping and sorting but before Skip and Limit, so
                // TotalCount is the number of groups across all pages; an empty result gives 0.
                response.TotalCount= aggregateFluent.Count().FirstOrDefault()?.Count ?? 0;
            }
            aggregateFluent = aggregateFluent.Skip(skip).Limit(query.PageSize);
            if (query.ReturnData)
            {
                // ToList runs the pipeline at this point; each BsonDocument is then turned into a
                // dynamic object lazily, as Data is enumerated.
                response.Data = aggregateFluent.ToList().Select(document=>BsonSerializer.Deserialize<dynamic>(document));
            }
            
            response.Success=true;
            return response;
        }

        public dynamic Handle(AggregateQuery query)
        {
            // Synchronous entry point that blocks the calling thread until HandleAsync completes.
            return HandleAsync(query).GetAwaiter().GetResult();
        }
        private bool CheckConfigIfFilterIsMarkedToDeleteEnable()
        {

            // Only the first document in PdsConfigs is consulted; when there is none, soft-deleted
            // documents are not excluded.
            FilterDefinition<PdsConfig> filter = Builders<PdsConfig>.Filter.Empty;

            PdsConfig pdsConfig = _repository.GetTenantDataContext().GetCollection<PdsConfig>("PdsConfigs")
                .Find(filter).FirstOrDefault();
            
            if (null!=pdsConfig)
            {
                return pdsConfig.FilterIsMarkedToDelete;
                
            }

            return false;
        }
    }
}
