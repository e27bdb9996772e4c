/*
 * Copies each tenant's configuration from MongoDB into Redis. For each tenant id, whether given or
 * read from the registered tenants, it opens that tenant's database. It writes each
 * EntityColumnPermisssion under its EntityName directly through the Redis storage, each
 * UserReadableData through EntityCache, and the first MicroservicesConfig document under the key
 * MicroservicesConfig. The tenant id is passed on every Set, so the keys belong to that tenant and
 * not to the current request's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    /// <summary>
    /// Fills the caches from each tenant's database: column permissions, user readable fields and the
    /// microservices configuration.
    /// </summary>
    public class CachedDataLoader
    {
        private readonly IServiceProvider serviceProvider;

        public CachedDataLoader(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public async Task Boot(IEnumerable<string> tenantIds)
        {
            var dataContextProvider = serviceProvider.GetRequiredService<IZalvalorMongoDbDataContextProvider>();
            var redisCacheStorage = serviceProvider.GetRequiredService<IRedisCacheStorage>();
            var entityCache = serviceProvider.GetRequiredService<EntityCache>();

            // A null list means every tenant in the root database's Tenants collection; an empty
            // list loads nothing.
            foreach (var tenantId in tenantIds ?? serviceProvider.GetRequiredService<ITenants>()
                         .GetAllRegisteredTenants().Select(tenant => tenant.ItemId))
            {
                var database = dataContextProvider.GetTenantDataContext(tenantId);

                // Keys carry the type name, so these land under
                // tenant:EntityColumnPermisssion:EntityName, where RowLevelSecurityValidator reads
                // them back.
                var permissions = await database.GetCollection<EntityColumnPermisssion>("EntityColumnPermisssions")
                    .Find(_ => true).ToListAsync();
                foreach (var permission in permissions)
                {
                    // Two permissions with the same EntityName share one key, so the last one read
                    // wins.
                    await redisCacheStorage.Set(permission.EntityName, permission, tenantId);
                }

                var readableDatas = await database.GetCollection<UserReadableData>("UserReadableDatas")
                    .Find(_ => true).ToListAsync();
                foreach (var readableData in readableDatas)
                {
                    await entityCache.Set(readableData.EntityName, readableData, tenantId);
                }

                // Only the first document is cached; if the collection is empty nothing is
                // written, and a value already cached under that key stays.
                var microservicesConfig = await database.GetCollection<MicroservicesConfig>("MicroservicesConfigs")
                    .Find(_ => true).FirstOrDefaultAsync();
                if (microservicesConfig != null)
                {
                    await entityCache.Set(nameof(MicroservicesConfig), microservicesConfig, tenantId);
                }
            }
        }
    }
}
