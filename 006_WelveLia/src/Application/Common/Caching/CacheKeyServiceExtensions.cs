/*
 * Builds a cache key from an entity type's short class name, without namespace, plus the given id.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Application.Common.Caching;

public static class CacheKeyServiceExtensions
{
    public static string GetCacheKey<TEntity>(this ICacheKeyService cacheKeyService, object id)
        where TEntity : IEntity =>
        cacheKeyService.GetCacheKey(typeof(TEntity).Name, id);
}
