/*
 * Typed async get and set of cached values, scoped by tenant.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IRedisCacheStorage
    {
        Task<T> Get<T>(string key, string tenantId = "");
        Task Set<T>(string key, T value, string tenantId = "");
    }
}
