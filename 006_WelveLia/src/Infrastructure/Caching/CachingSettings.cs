/*
 * Binds the CachingSettings configuration section. IsCluster chooses between in-memory and Redis
 * caching in Startup.AddCaching, and the Redis values configure both the StackExchange.Redis cache
 * and RedisCacheService.
 */
using System.Text.Json;
using WelveLia.Application.Common.Caching;

namespace WelveLia.Infrastructure.Caching;

public class CachingSettings
{
    public bool IsCluster { get; set; }
    public InMemoryCacheSettings InMemory { get; set; }
    public DistributedCacheSettings Distributed { get; set; }
}

public class InMemoryCacheSettings
{
    /// <summary>
    /// Given in gigabytes; Startup multiplies it by 1024³ to get a byte limit.
    /// </summary>
    public long? SizeLimitGb { get; set; }
}

/// <summary>
/// Only for cluster
/// </summary>
public class DistributedCacheSettings
{
    public string Provider { get; set; }
    public InMemoryCacheSettings InMemory { get; set; }
    public RedisSettings Redis { get; set; }
}

public class RedisSettings
{
    public string Configuration { get; set; }
    public string InstanceName { get; set; }
}
