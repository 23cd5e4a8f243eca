using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Presence;

namespace WelveLia.Infrastructure.HotLayer;

/// <summary>When ResilientHotLayerStore stops using the primary store and for how long.</summary>
public class CircuitBreakerOptions
{
    public int FailureThreshold { get; set; } = 5;
    public TimeSpan ResetTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public bool EnableFallback { get; set; } = true;
}

internal static class Startup
{
    /// <summary>
    /// Presence of users on maps, compaction of the hot layer into the event store, and the
    /// circuit-breaker options of the resilient store.
    /// </summary>
    internal static IServiceCollection AddHotLayerInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        services.AddSingleton(config.GetSection("HotLayer:CircuitBreaker").Get<CircuitBreakerOptions>() ?? new CircuitBreakerOptions());
        services.AddSingleton<IPresenceTracker, InMemoryPresenceTracker>();
        services.AddScoped<ICompactionService, CompactionService>();
        // Primary over the registered distributed cache, fallback in memory. The map service that
        // takes the hub's commands is resolved from the scope when they come, as it takes this store.
        services.AddSingleton<DistributedCacheHotLayerStore>();
        services.AddSingleton<InMemoryHotLayerStore>();
        services.AddScoped<IHotLayerStore>(sp => new ResilientHotLayerStore(sp.GetRequiredService<DistributedCacheHotLayerStore>(),
            sp.GetRequiredService<InMemoryHotLayerStore>(), sp.GetRequiredService<CircuitBreakerOptions>(),
            sp.GetRequiredService<ILogger<ResilientHotLayerStore>>(), sp));
        return services;
    }
}
