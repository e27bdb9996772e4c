/*
 * Get and Set both build the key through KeyBuilder, so a value is found only when it is read back
 * with the same type, key and tenant; Set overwrites any earlier value.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Keeps values as JSON in Redis, under the key that KeyBuilder makes; an empty tenant id is the current one's.
    /// </summary>
    public class RedisCacheStorage : IRedisCacheStorage
    {
        /// <summary>
        /// Shared by all instances and keyed by connection string, so each distinct connection
        /// string connects once per process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConnectionMultiplexer> Connections = new();

        private readonly IDatabase database;
        private readonly KeyBuilder keyBuilder;
        private readonly ISecurityContextProvider securityContextProvider;

        public RedisCacheStorage(IConfiguration configuration, KeyBuilder keyBuilder,
            ISecurityContextProvider securityContextProvider)
        {
            database = Connections.GetOrAdd(configuration["RedisConnectionString"],
                    connectionString => ConnectionMultiplexer.Connect(connectionString))
                .GetDatabase();
            this.keyBuilder = keyBuilder;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<T> Get<T>(string key, string tenantId = "")
        {
            var value = await database.StringGetAsync(BuildKey<T>(key, tenantId));
            // A missing key gives default(T), which is null for reference types.
            return value.IsNullOrEmpty ? default : JsonConvert.DeserializeObject<T>(value.ToString());
        }

        public Task Set<T>(string key, T value, string tenantId = "")
        {
            // No expiry is set, so an entry stays until it is overwritten.
            return database.StringSetAsync(BuildKey<T>(key, tenantId), JsonConvert.SerializeObject(value));
        }

        private string BuildKey<T>(string key, string tenantId)
        {
            // The context is consulted only when tenantId is empty. Example:
            // Get<MicroservicesConfig>("MicroservicesConfig") with tenant t1 in the context reads
            // t1:MicroservicesConfig:MicroservicesConfig.
            return keyBuilder.Build<T>(key,
                string.IsNullOrEmpty(tenantId) ? securityContextProvider.GetSecurityContext().TenantId : tenantId);
        }
    }
}
