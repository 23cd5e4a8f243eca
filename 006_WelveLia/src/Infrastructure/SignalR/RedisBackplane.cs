using Microsoft.AspNetCore.SignalR;
using StackExchange.Redis;
using WelveLia.Infrastructure.Caching;

namespace WelveLia.Infrastructure.SignalR;

internal static class RedisBackplane
{
    /// <summary>
    /// In cluster mode (CachingSettings:IsCluster with a Redis configuration) hub messages go
    /// through Redis, so every node reaches its own clients; the instance name prefixes the channels.
    /// </summary>
    internal static ISignalRServerBuilder AddSignalRRedisBackplane(this ISignalRServerBuilder builder, IConfiguration config)
    {
        var redis = config.GetSection(nameof(CachingSettings)).Get<CachingSettings>() is { IsCluster: true } settings
            ? settings.Distributed?.Redis : null;
        if (string.IsNullOrEmpty(redis?.Configuration)) return builder;
        return builder.AddStackExchangeRedis(redis.Configuration, options =>
            options.Configuration.ChannelPrefix = RedisChannel.Literal(redis.InstanceName ?? string.Empty));
    }
}
