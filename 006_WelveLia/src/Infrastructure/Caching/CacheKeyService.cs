/*
 * Builds a cache key by joining a name and an id with a hyphen, so "User" and 5 give "User-5".
 */
using WelveLia.Application.Common.Caching;
using WelveLia.Common.Interfaces;
using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Infrastructure.Caching
{
    public class CacheKeyService : ICacheKeyService, ITransientService
    {
        public string GetCacheKey(string name, object id)
        {
            return $"{name}-{id}";
        }
    }
}
