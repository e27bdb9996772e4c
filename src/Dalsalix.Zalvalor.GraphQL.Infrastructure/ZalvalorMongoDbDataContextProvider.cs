/*
 * Provides a MongoDB database per tenant from one client built on the MongoDbConnectionString
 * setting; the parameterless overload takes the tenant from the current security context.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public interface IZalvalorMongoDbDataContextProvider
    {
        IMongoDatabase GetTenantDataContext();
        IMongoDatabase GetTenantDataContext(string tenantId);
    }

    /// <summary>
    /// A database per tenant, named by the tenant's id.
    /// </summary>
    public class ZalvalorMongoDbDataContextProvider : IZalvalorMongoDbDataContextProvider
    {
        /// <summary>
        /// One client per provider instance; MongoClient pools its own connections.
        /// </summary>
        private readonly MongoClient client;
        private readonly ISecurityContextProvider securityContextProvider;

        public ZalvalorMongoDbDataContextProvider(IConfiguration configuration,
            ISecurityContextProvider securityContextProvider)
        {
            client = new MongoClient(configuration["MongoDbConnectionString"]);
            this.securityContextProvider = securityContextProvider;
        }

        public IMongoDatabase GetTenantDataContext()
        {
            // A null context or an empty TenantId yields null instead of a database.
            var tenantId = securityContextProvider.GetSecurityContext()?.TenantId;
            return string.IsNullOrEmpty(tenantId) ? null : GetTenantDataContext(tenantId);
        }

        /// <summary>
        /// The tenant id is used directly as the database name; Tenants uses this overload to reach
        /// the root database too.
        /// </summary>
        public IMongoDatabase GetTenantDataContext(string tenantId)
        {
            return client.GetDatabase(tenantId);
        }
    }
}
