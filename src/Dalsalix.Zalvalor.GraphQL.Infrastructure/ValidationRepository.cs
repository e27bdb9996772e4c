/*
 * Checks whether the current tenant's database holds an item that a given user or role may update.
 */
using Dalsalix.Zalvalor.Infrastructure;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public interface IValidationRepository
    {
        bool EntityExistsWithUpdatePermission(string entityName, string itemId, string userId, string[] roles);
    }

    public class ValidationRepository : IValidationRepository
    {
        private readonly IZalvalorMongoDbDataContextProvider dataContextProvider;

        public ValidationRepository(IZalvalorMongoDbDataContextProvider dataContextProvider)
        {
            this.dataContextProvider = dataContextProvider;
        }

        public bool EntityExistsWithUpdatePermission(string entityName, string itemId, string userId, string[] roles)
        {
            // This matches _id together with the Update row-level clause, so an item that exists
            // but grants no update right counts as absent.
            var filter = Builders<BsonDocument>.Filter.Eq("_id", itemId).InjectRowLevelSecurityFilter(
                PdsActionEnum.Update, new SecurityContext { UserId = userId, Roles = roles });

            // The collection name is the entity name plus s, so Book reads Books. With no tenant
            // in the context, GetTenantDataContext returns null and this call throws.
            return dataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s")
                .Find(filter).Any();
        }
    }
}
