/*
 * Registers the application's infrastructure services on one IServiceCollection and offers two
 * helpers that run scoped work once the provider is built. AddInfrastructure passes the collection
 * through each module's registration extension in turn and then adds the health-check services.
 * InitializeDatabasesAsync and LogVersion are called later on the built provider. Each opens its
 * own scope, so scoped dependencies are resolved and disposed together.
 */
using FluentValidation;
using FluentValidation.AspNetCore;
using WelveLia.BusinessLayers;
using WelveLia.Infrastructure.Ai;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.BackgroundServices;
using WelveLia.Infrastructure.Caching;
using WelveLia.Infrastructure.CommandProcessing;
using WelveLia.Infrastructure.Configurations;
using WelveLia.Infrastructure.Cors;
using WelveLia.Infrastructure.FluentMigrator;
using WelveLia.Infrastructure.HealthChecks;
using WelveLia.Infrastructure.Localization;
using WelveLia.Infrastructure.Middleware;
using WelveLia.Infrastructure.Notification;
using WelveLia.Infrastructure.OpenApi;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Infrastructure.Persistence.Common;
using WelveLia.Infrastructure.Persistence.Initialization;
using WelveLia.Infrastructure.Repositories;
using WelveLia.Infrastructure.Securuty;
using WelveLia.Infrastructure.SignalR;
using WelveLia.Infrastructure.Telemetry;
using WelveLia.Infrastructure.Utilities;
using WelveLia.Services.Core.License;
using WelveLia.Services.Core.Security;
using WelveLia.Services.ExternalApi;
using WelveLia.Services.Interfaces.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;


namespace WelveLia.Infrastructure;

public static class Startup
{
    /// <summary>
    /// Each extension in the chain returns the collection it was given, so every call works on the
    /// same instance, and that instance is what the returned task carries.
    /// </summary>
    public static async Task<IServiceCollection> AddInfrastructure(this IServiceCollection services, IConfiguration configuration, string rootPath, IHostEnvironment? environment = null)
    {
        // Validators are found only in assemblies already loaded into the AppDomain when this line
        // runs. Dynamic assemblies are filtered out because they do not support listing exported
        // types for the scan.
        services
            .AddCaching(configuration)
            .AddSignalR(configuration)
            .AddPOLocalization(configuration)
            .AddAuth(configuration)
            .AddCorsPolicy(configuration)
            .AddSecurity()
            .AddUtilities()
            .AddAi(configuration)
            .AddLicensing()
            .AddExceptionMiddleware()
            .AddServices()
            .AddBusinessLayerServices(configuration)
            .AddExternalApiServices()
            .AddNotification()
            .AddBackgroundJobs(configuration)
            .AddHostedServices()
            .AddCommandProcessing()
            .AddFluentValidationAutoValidation()
            .AddFluentValidationClientsideAdapters()
            .AddValidatorsFromAssemblies(AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic))
            .AddOpenApiDocumentation(configuration)
            .AddPersistence(configuration)
            .AddRepositories()
            .AddDataProtection(rootPath, configuration)
            .AddTelemetry(configuration)
            .AddDependencyHealthChecks()
            .AddFluentMigrator(environment)
            .SetDefaultConfigValues(configuration);

        services.AddHealthChecks();

        return services;
    }

    public static async Task InitializeDatabasesAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // The scope lets ApplicationDbInitializer, and any scoped services it depends on, be
        // resolved from the root provider and disposed when the method returns. GetRequiredService
        // throws if the initializer was not registered.
        using var scope = services.CreateScope();
        var initializer = scope.ServiceProvider.GetRequiredService<ApplicationDbInitializer>();
        await initializer.Initialize(cancellationToken);
    }

    public static async Task LogVersion(this WebApplication app)
    {
        using var scope = app.Services.CreateScope();
        var versionsLogService = scope.ServiceProvider.GetRequiredService<IVersionsLogService>();
        // CancellationToken.None means this call cannot be cancelled by the host's shutdown
        // signal.
        await versionsLogService.LogVersion(CancellationToken.None);
    }
}
