/*
 * Checks a generic delete command against the tenant's MongoDB data before it runs. First, the
 * filter and type names must be present. Two further rules run only for a non-blank filter. Each
 * parses the filter JSON and counts matches in the collection named after the type plus "s". Each
 * also leaves out documents flagged IsMarkedToDelete when the first PdsConfigs document enables
 * that. The first rule needs at least one match. The second needs the count to stay the same after
 * the caller's row-level delete security is injected.
 */
using Dalsalix.Zalvalor.Infrastructure;
using System.Linq;
using FluentValidation;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;

namespace Dalsalix.Zalvalor.GraphQL.Validators
{
    public class GenericDeleteCommandValidator : AbstractValidator<GenericDeleteCommand>
    {
        private readonly IZalvalorMongoDbDataContextProvider _mongoRepository;
        private readonly ISecurityContextProvider _securityDataProvider;

        public GenericDeleteCommandValidator(IZalvalorMongoDbDataContextProvider mongoRepository, ISecurityContextProvider securityDataProvider)
        {
            _mongoRepository = mongoRepository;
            _securityDataProvider = securityDataProvider;

            RuleFor(p => p.Filter).NotEmpty().WithMessage("Filter cannot be empty");
            RuleFor(p => p.TypeFullName).NotEmpty();
            RuleFor(p => p.TypeName).NotEmpty();
            // The When guard covers both Must checks, so a blank filter is never deserialized.
            // Each check builds its own filter and queries the database separately.
            RuleFor(p => p).Must(HaveDocumentsToDelete).WithMessage("No documents found").Must(HavePermissionToDelete).WithMessage("User does not have enough permission to perform this operation")
                .When(p => !string.IsNullOrWhiteSpace(p.Filter));
        }


        private bool HaveDocumentsToDelete(GenericDeleteCommand command)
        {
            // The collection name is the type name plus "s"; for example, TypeName Order reads the
            // Orders collection.
            var collection = _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(command.TypeName + "s");


            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);

            // When the config flag is on, documents already marked for deletion are left out, so a
            // filter that matches only those counts zero and the rule fails.
            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
            {
                filter &= BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            }


            var count = collection.CountDocuments(filter);

            return  count > 0;
        }

        private bool HavePermissionToDelete(GenericDeleteCommand command)
        {
            var collection = _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(command.TypeName + "s");
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            
            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
            {
                filter &= BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            }

            // This is the count before security is applied. For example, if 10 documents match and
            // the row-level filter leaves 8, then two are not deletable by this user and the rule
            // fails.
            var totalCount = collection.CountDocuments(filter);
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Delete, _securityDataProvider.GetSecurityContext(), _securityDataProvider.GetSecurityContext().Roles.ToList());
            var filteredCount = collection.CountDocuments(filter);
            if (totalCount != filteredCount)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the first PdsConfigs document with an empty filter; if there is none, the flag is
        /// treated as off. It is queried again on each call, so each check makes its own config
        /// lookup.
        /// </summary>
        private bool CheckConfigIfFilterIsMarkedToDeleteEnable()
        {
            var filter = MongoDB.Driver.Builders<PdsConfig>.Filter.Empty;

            var pdsConfigs = _mongoRepository.GetTenantDataContext().GetCollection<PdsConfig>("PdsConfigs").Find(filter).FirstOrDefault();

            return pdsConfigs != null && pdsConfigs.FilterIsMarkedToDelete;
        }
    }
}
