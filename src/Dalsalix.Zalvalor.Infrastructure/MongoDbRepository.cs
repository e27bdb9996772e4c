/*
 * Saves items as BSON documents into a collection of the current tenant's database.
 */
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using MongoDB.Bson;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class MongoDbRepository : IRepository
    {
        private readonly IZalvalorMongoDbDataContextProvider dataContextProvider;

        public MongoDbRepository(IZalvalorMongoDbDataContextProvider dataContextProvider)
        {
            this.dataContextProvider = dataContextProvider;
        }

        public Task SaveAsync(object item, string collectionName)
        {
            // Serializes by the item's runtime type, so members of a derived type are kept; with
            // no tenant in the context the database is null and this throws.
            return dataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>(collectionName)
                .InsertOneAsync(item.ToBsonDocument(item.GetType()));
        }
    }
}
