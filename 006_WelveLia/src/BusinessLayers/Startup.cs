/*
 * Registers the business-layer services with the dependency-injection container and returns the
 * same collection so calls can be chained. It binds feature-flag options from the "Features" and
 * "QcpFeatureFlags" configuration sections, adds the QCP flag cache, state, fetcher, a named HTTP
 * client and two hosted services, then adds task-recorder, process-mining and static-rules
 * services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using WelveLia.BusinessLayers.ProcessModeling;
using WelveLia.Common;
using WelveLia.Infrastructure.FeatureFlags;
using WelveLia.BusinessLayers.Mining;
using WelveLia.Services;
using WelveLia.Services.Interfaces;

namespace WelveLia.BusinessLayers;

/// <summary>
/// Контракты бизнес-логики приложения.
/// </summary>
internal static class Startup
{
    /// <summary>
    /// Отвечает за регистрацию сервиса бизнес-слоя
    /// </summary>
    /// <param name="services">Коллекция сервисов приложения</param>
    /// <param name="configuration">Конфигурация приложения</param>
    /// <returns>Коллекция сервисов приложения</returns>
    internal static IServiceCollection AddBusinessLayerServices(this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddProcessModelingServices();
        services.Configure<FeatureFlagsOptions>(configuration.GetSection("Features"));

        services.Configure<QcpFeatureFlagsOptions>(configuration.GetSection("QcpFeatureFlags"));
        services.AddSingleton<QcpFeatureFlagsCache>();
        // The interface resolves to the already registered QcpFeatureFlagsCache singleton, so both
        // registrations share one instance.
        services.AddSingleton<IRemoteFeatureFlagSource>(sp => sp.GetRequiredService<QcpFeatureFlagsCache>());
        services.AddSingleton<IFeatureFlagState, FeatureFlagState>();
        services.AddSingleton<QcpFeatureFlagsFetcher>();
        // The 10-second timeout applies only to clients created by this exact name through the
        // HTTP client factory.
        services.AddHttpClient("qcp-feature-flags", client => { client.Timeout = TimeSpan.FromSeconds(10); });
        // Hosted services are started by the host when the application runs, not when they are
        // registered.
        services.AddHostedService<QcpFeatureFlagsPoller>();
        services.AddHostedService<QcpFeatureFlagsLiveConnection>();

        TaskRecoreder.Startup.AddTaskRecorderServices(services, configuration);

        services.AddProcessMining();
        services.AddSingleton<ISystemStaticRulesService, EnterpriseStaticRulesService>();

        return services;
    }
}
