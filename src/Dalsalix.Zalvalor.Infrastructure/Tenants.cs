/*
 * Lists the registered tenants from the root database that the RootDatabaseName setting names;
 * CachedDataLoader uses this list when no tenant ids are given.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ITenants
    {
        IEnumerable<Tenant> GetAllRegisteredTenants();
    }

    /// <summary>
    /// Only the _id is mapped; BsonIgnoreExtraElements makes deserialization skip the other stored
    /// fields.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Tenant
    {
        [BsonId]
        public string ItemId { get; set; }
    }

    /// <summary>
    /// Reads the Tenants collection of the root database.
    /// </summary>
    public class Tenants : ITenants
    {
        private readonly IConfiguration configuration;
        private readonly IZalvalorMongoDbDataContextProvider dataContextProvider;

        public Tenants(IConfiguration configuration, IZalvalorMongoDbDataContextProvider dataContextProvider)
        {
            this.configuration = configuration;
            this.dataContextProvider = dataContextProvider;
        }

        public IEnumerable<Tenant> GetAllRegisteredTenants()
        {
            // Each call loads the whole collection into memory.
            return dataContextProvider.GetTenantDataContext(configuration["RootDatabaseName"])
                .GetCollection<Tenant>("Tenants").Find(_ => true).ToList();
        }
    }
}
