/*
 * Implements ICacheService on IDistributedCache by storing each value as a JSON string with
 * Newtonsoft.Json and deserializing it back into T. Each typed call first checks whether T carries
 * GlobalEntityAttribute and, if it does, prefixes the key with "global.", so reads and writes for
 * that type use the same key. GetOrCreateAsync takes a per-key semaphore from the shared
 * CacheSyncService, so within one process only one caller builds a missing value at a time.
 * GetAllKeys bypasses IDistributedCache and scans keys on a Redis server directly.
 */
using Newtonsoft.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using WelveLia.Application.Common.Caching;
using StackExchange.Redis;

namespace WelveLia.Infrastructure.Caching.Providers;

public class RedisCacheService : ICacheService
{
    private readonly IDistributedCache _cache;
    private readonly CacheSyncService _syncService;
    private readonly string _redisConnectionString;
    private readonly string _instanceName;
    private readonly IConnectionMultiplexer _connectionMultiplexer;

    public RedisCacheService(
        IDistributedCache cache, 
        CacheSyncService syncService, 
        IConfiguration configuration,
        IConnectionMultiplexer connectionMultiplexer = null)
    {
        _cache = cache;
        _syncService = syncService;
        _connectionMultiplexer = connectionMultiplexer;

        // Settings are read in the constructor, so a missing CachingSettings section or a missing
        // Distributed.Redis subsection throws NullReferenceException here.
        var settings = configuration.GetSection(nameof(CachingSettings)).Get<CachingSettings>();
        _redisConnectionString = settings.Distributed.Redis.Configuration;
        _instanceName = settings.Distributed.Redis.InstanceName;
    }

    /// <summary>
    /// Prefixes the key with "global." if the entity type is marked as global.
    /// </summary>
    private static string GetPrefixedKey(string key, bool isGlobalEntity)
    {
        if (isGlobalEntity)
        {
            // A key that already has the prefix is left as it is, so "global.a" stays "global.a"
            // rather than becoming "global.global.a".
            return key.StartsWith("global.") ? key : "global." + key;
        }
        return key;
    }

    /// <summary>
    /// Determines if the entity type has the GlobalEntityAttribute.
    /// </summary>
    private static bool DetermineGlobalEntityByAttribute<T>()
    {
        // inherit: true means the attribute also counts when it is declared on a base class of T.
        return typeof(T).GetCustomAttributes(typeof(Domain.Common.Attributes.GlobalEntityAttribute), inherit: true).Length > 0;
    }

    public async Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> createItem, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        // This first check runs without the lock. On a hit, the stored JSON is deserialized into T
        // and returned.
        if (await _cache.GetStringAsync(key, cancellationToken) is { } cachedItem)
        {
            return JsonConvert.DeserializeObject<T>(cachedItem);
        }

        var semaphore = _syncService.Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        await semaphore.WaitAsync(cancellationToken);

        try
        {
            // This second check runs under the lock, because another caller may have stored the
            // value while this one was waiting.
            if (await _cache.GetStringAsync(key, cancellationToken) is { } cachedItem2)
            {
                return JsonConvert.DeserializeObject<T>(cachedItem2);
            }

            var item = await createItem();
            string value = JsonConvert.SerializeObject(item);

            var options = new DistributedCacheEntryOptions();
            // Without a sliding expiration the options stay empty, so no expiration is set on the
            // entry here.
            if (slidingExpiration.HasValue)
                options.SlidingExpiration = slidingExpiration.Value;

            await _cache.SetStringAsync(key, value, options, cancellationToken);

            // The created item itself is returned, not a JSON round trip of it.
            return item;
        }
        finally
        {
            semaphore.Release();
            // After each pass the semaphore is removed from the map. The next miss for the same
            // key gets a new semaphore through GetOrAdd.
            _syncService.Locks.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// This overload never adds the "global." prefix. Global entries are removed through the
    /// overload that takes isGlobalEntity.
    /// </summary>
    public async Task RemoveAsync(string key, CancellationToken token)
    {
        key = GetPrefixedKey(key, isGlobalEntity: false);
        await _cache.RemoveAsync(key, token);
    }

    public async Task RemoveAsync(string key, bool isGlobalEntity, CancellationToken token)
    {
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);
        await _cache.RemoveAsync(key, token);
    }

    public T Get<T>(string key)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        string? value = _cache.GetString(key);
        // A missing key returns default(T), for example null for a class or 0 for an int.
        return value == null 
            ? default 
            : JsonConvert.DeserializeObject<T>(value);
    }

    public async Task<T> GetAsync<T>(string key, CancellationToken token = default)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        string? value = await _cache.GetStringAsync(key, token);
        return value == null 
            ? default 
            : JsonConvert.DeserializeObject<T>(value);
    }

    public void Set<T>(string key, T value, TimeSpan? slidingExpiration = null)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        var options = new DistributedCacheEntryOptions();
        if (slidingExpiration.HasValue)
            options.SlidingExpiration = slidingExpiration.Value;

        _cache.SetString(key, JsonConvert.SerializeObject(value), options);
    }

    public bool TryGetValue<T>(string key, out T result)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        // result is set to default before the read, so a miss returns false with default(T).
        result = default(T);
        string value = _cache.GetString(key);
        
        if (value == null)
            return false;

        result = JsonConvert.DeserializeObject<T>(value);
        return true;
    }

    public async Task SetAsync<T>(string key, T value, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default)
    {
        // Determine if the entity is global based on attribute
        bool isGlobalEntity = DetermineGlobalEntityByAttribute<T>();
        
        // Prefix the key if needed
        key = GetPrefixedKey(key, isGlobalEntity);

        var options = new DistributedCacheEntryOptions();
        if (slidingExpiration.HasValue)
            options.SlidingExpiration = slidingExpiration.Value;

        await _cache.SetStringAsync(key, JsonConvert.SerializeObject(value), options, cancellationToken);
    }

    public List<string> GetAllKeys(string pattern = "*")
    {
        var keys = new List<string>();
        
        // Uses the injected multiplexer if there is one. Otherwise it opens a new connection from
        // the configured string and disposes it in the finally block.
        var connection = _connectionMultiplexer ?? ConnectionMultiplexer.Connect(
            _redisConnectionString
        );
        bool shouldDispose = _connectionMultiplexer == null;
        
        try
        {
            var endpoints = connection.GetEndPoints();
            // Only the first endpoint is scanned.
            var server = connection.GetServer(endpoints[0]);
            // With instance name "app" and the default pattern "*", the scan pattern is "app:*".
            // The returned keys keep whatever prefix Redis stored.
            var scanPattern = string.IsNullOrEmpty(_instanceName) 
                ? pattern 
                : $"{_instanceName}:{pattern}";
            // server.Keys fetches matching keys in pages of 250 as the loop enumerates.
            foreach (var key in server.Keys(pattern: scanPattern, pageSize: 250))
            {
                keys.Add(key.ToString());
            }
        }
        finally
        {
            if (shouldDispose)
            {
                connection.Dispose();
            }
        }

        return keys;
    }
}
