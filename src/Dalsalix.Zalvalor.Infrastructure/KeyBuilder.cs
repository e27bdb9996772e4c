/*
 * Builds cache keys as tenant:TypeName:key, for example t1:Book:key.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class KeyBuilder
    {
        public string Build<T>(string key, string tenantId)
        {
            return $"{tenantId}:{typeof(T).Name}:{key}";
        }
    }
}
