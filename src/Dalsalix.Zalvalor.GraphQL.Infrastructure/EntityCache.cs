using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    /// <summary>
    /// The tenant's configuration entities, kept in Redis: the extension boots the caches on a throw-away
    /// service provider, so nothing in-process would survive.
    /// </summary>
    public class EntityCache
    {
        private readonly IRedisCacheStorage redisCacheStorage;

        public EntityCache(IRedisCacheStorage redisCacheStorage)
        {
            this.redisCacheStorage = redisCacheStorage;
        }

        /// <summary>
        /// Reads must pass the same tenantId the value was set with. CachedDataLoader always sets
        /// with the tenant's own id.
        /// </summary>
        public Task<T> Get<T>(string key, string tenantId = "")
        {
            return redisCacheStorage.Get<T>(key, tenantId);
        }

        public Task Set<T>(string key, T value, string tenantId = "")
        {
            return redisCacheStorage.Set(key, value, tenantId);
        }
    }
}
