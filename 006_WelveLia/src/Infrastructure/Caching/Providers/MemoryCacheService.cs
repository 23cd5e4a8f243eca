using Microsoft.Extensions.Caching.Memory;
using WelveLia.Application.Common.Caching;

namespace WelveLia.Infrastructure.Caching.Providers;

/// <summary>
/// In-process cache. Keys for types marked with GlobalEntityAttribute are stored under a "global."
/// prefix.
/// </summary>
public class MemoryCacheService : ICacheService
{
    private readonly IMemoryCache _cache;
    private readonly CacheSyncService _syncService;

    public MemoryCacheService(IMemoryCache cache, CacheSyncService syncService)
    {
        _cache = cache;
        _syncService = syncService;
    }

    /// Prefixes the key with "global." if the entity type is marked as global.
    private static string GetPrefixedKey(string key, bool isGlobalEntity)
    {
        if (isGlobalEntity)
        {
            // The prefix is added at most once: "a" becomes "global.a", and "global.a" is left as
            // it is.
            return key.StartsWith("global.") ? key : "global." + key;
        }
        return key;
    }

    /// Determines if the entity type has the GlobalEntityAttribute.        
    private static bool DetermineGlobalEntityByAttribute<T>()
    {
        // inherit: true makes types derived from a global type global as well.
        return typeof(T).GetCustomAttributes(typeof(Domain.Common.Attributes.GlobalEntityAttribute), inherit: true).Length > 0;
    }

    /// <summary>
    /// Applies when no sliding expiration is given, so such entries expire one hour after being
    /// set.
    /// </summary>
    private static readonly TimeSpan DefaultAbsoluteExpiration = TimeSpan.FromHours(1);
    
    public async Task<T> GetOrCreateAsync<T>(
        string key,
        Func<Task<T>> createItem,
        TimeSpan? slidingExpiration = null,
        CancellationToken cancellationToken = default)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        // A hit returns without taking the lock.
        if (_cache.TryGetValue(key, out T cachedItem))
        {
            return cachedItem;
        }
        
        // One semaphore per key, so concurrent misses on the same key run createItem once, while
        // different keys don't wait on each other.
        var semaphore = _syncService.Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        await semaphore.WaitAsync(cancellationToken);

        try
        {
            // Checks again, since another caller may have filled the entry while this one waited.
            if (_cache.TryGetValue(key, out cachedItem))
            {
                return cachedItem;
            }

            var item = await createItem();

            cachedItem = item;
            PrivateSet(key, cachedItem, slidingExpiration);
            return cachedItem;
        }
        finally
        {
            semaphore.Release();
            // Drops the semaphore after use so the map does not keep one entry for every key ever
            // requested.
            _syncService.Locks.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// No type is known here, so the caller decides whether the key is global.
    /// </summary>
    public Task RemoveAsync(string key, bool isGlobalEntity, CancellationToken token = default)
    {
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);
        _cache.Remove(key);
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken token = default)
    {
        // Never prefixes, so global entries must be removed through the overload taking
        // isGlobalEntity.
        key = GetPrefixedKey(key, isGlobalEntity: false);
        _cache.Remove(key);
        return Task.CompletedTask;
    }

    public T Get<T>(string key)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        string prefixedKey = GetPrefixedKey(key, isGlobalEntity);
        
        return _cache.Get<T>(prefixedKey);
    }

    public Task<T> GetAsync<T>(string key, CancellationToken token = default)
    {
        var result = Get<T>(key); 
        return Task.FromResult(result);
    }

    public bool TryGetValue<T>(string key, out T result)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);
        
        return _cache.TryGetValue(key, out result);
    }

    public void Set<T>(string key, T value, TimeSpan? slidingExpiration = null)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);
        
        PrivateSet(key, value, slidingExpiration);
    }

    public Task SetAsync<T>(string key, T value, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);
        
        PrivateSet(key, value, slidingExpiration);
        return Task.CompletedTask;
    }

    private void PrivateSet<T>(string key, T value, TimeSpan? slidingExpiration = null)
    {
        var options = new MemoryCacheEntryOptions();
        
        if (slidingExpiration.HasValue)
        {
            // If it's sliding expiration
            options.SlidingExpiration = slidingExpiration.Value;
        }
        else
        {
            // Otherwise, fallback to default
            options.AbsoluteExpirationRelativeToNow = DefaultAbsoluteExpiration;
        }

        _cache.Set(key, value, options);
    }

    /// <summary>
    /// Returns every key, including "global." prefixes. The cast requires the registered
    /// IMemoryCache to be MemoryCache.
    /// </summary>
    public List<string> GetAllKeys(string pattern = "")
    {
        // Retrieve all cache keys from the MemoryCache
        var keys = ((MemoryCache)_cache).Keys.Select(x => x.ToString()).ToList();

        return keys;
    }
}
