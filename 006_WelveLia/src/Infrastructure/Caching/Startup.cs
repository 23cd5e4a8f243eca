/*
 * Registers caching from the CachingSettings section. IMemoryCache is always added. Depending on
 * IsCluster, the code then adds either the in-memory distributed cache with MemoryCacheService or
 * the StackExchange.Redis distributed cache with RedisCacheService.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WelveLia.Application.Common.Caching;
using WelveLia.Infrastructure.Caching.Providers;
using StackExchange.Redis;

namespace WelveLia.Infrastructure.Caching;

internal static class Startup
{
    internal static IServiceCollection AddCaching(this IServiceCollection services, IConfiguration config)
    {
        var settings = config.GetSection(nameof(CachingSettings)).Get<CachingSettings>();
        var sizeLimitGb = settings?.InMemory?.SizeLimitGb;

        services.AddMemoryCache(opt =>
        {
        });

        // A missing section counts as non-cluster mode.
        if (settings is null || !settings.IsCluster)
        {
            services.AddDistributedMemoryCache(opt =>
            {
                if (sizeLimitGb is not null)
                {
                    // For example, SizeLimitGb 2 gives 2 × 1024 × 1024 × 1024 = 2147483648 bytes.
                    opt.SizeLimit = (long)(sizeLimitGb * 1024L * 1024 * 1024);
                }
            });
            services.AddScoped<ICacheService, MemoryCacheService>();
        }
        else
        {
            services.AddStackExchangeRedisCache(opt =>
            {
                // Cluster mode dereferences Distributed.Redis, so that subsection must be present.
                opt.Configuration = settings.Distributed.Redis.Configuration;
                opt.InstanceName = settings.Distributed.Redis.InstanceName;
            });
            services.AddScoped<ICacheService, RedisCacheService>();
        }

        // Registered as a singleton so that scoped cache service instances share the same per-key
        // locks.
        services.AddSingleton<CacheSyncService>();
        return services;
    }
}
