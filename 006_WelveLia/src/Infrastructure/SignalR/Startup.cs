/*
 * Configures SignalR from the SignalRSettings configuration section. It registers one
 * SignalRService instance that also serves as ISignalRNotificationService, sets server timeouts in
 * seconds, makes JSON payloads case-insensitive and caps parallel invocations per client on
 * ActionHub. It then attaches the Redis backplane to the same SignalR builder and registers the
 * hot layer infrastructure.
 */
using Microsoft.AspNetCore.SignalR;
using WelveLia.Application.Interfaces;
using WelveLia.Hubs;
using WelveLia.Infrastructure.HotLayer;
using WelveLia.Services;

namespace WelveLia.Infrastructure.SignalR;

internal static class Startup
{
    internal static IServiceCollection AddSignalR(
        this IServiceCollection services,
        IConfiguration config)
    {
        var signalRSettings = config.GetSection("SignalRSettings").Get<SignalRSettings>();

        services.AddSingleton<SignalRService>();
        // The factory resolves the already registered singleton, so injecting either the concrete
        // service or the interface yields the same instance and the same state.
        services.AddSingleton<ISignalRNotificationService>(sp => sp.GetRequiredService<SignalRService>());

        // Configure SignalR with enhanced options for consistency and resilience
        var signalRBuilder = services.AddSignalR(options =>
        {
            options.EnableDetailedErrors = signalRSettings.EnableDetailedErrors;
            // Both intervals are whole seconds from configuration; for example, a
            // KeepAliveInterval of 15 becomes a 15-second ping period.
            options.KeepAliveInterval = TimeSpan.FromSeconds(signalRSettings.KeepAliveInterval);
            options.ClientTimeoutInterval = TimeSpan.FromSeconds(signalRSettings.ClientTimeoutInterval);
            // Remove any payload size limits for large file transfers
            options.MaximumReceiveMessageSize = null; // No limit for large messages
        })
        .AddJsonProtocol(options =>
        {
            options.PayloadSerializerOptions.PropertyNameCaseInsensitive = true;
        })
        .AddHubOptions<ActionHub>(options =>
        {
            // Enable hub-specific configurations for consistency
            options.MaximumParallelInvocationsPerClient = 8; // Allow up to 8 parallel invocations per client
        });

        signalRBuilder.AddSignalRRedisBackplane(config);
        services.AddHotLayerInfrastructure(config);

        return services;
    }
}

public class SignalRSettings
{
    public bool EnableDetailedErrors { get; set; }
    public int KeepAliveInterval { get; set; }
    /// <summary>
    /// seconds
    /// 
    /// و معمولا  دو یا سه دسته پینگ 
    /// است KeepAliveInterval زمان بیشتر از 
    /// </summary>
    public int ClientTimeoutInterval { get; set; }
}
