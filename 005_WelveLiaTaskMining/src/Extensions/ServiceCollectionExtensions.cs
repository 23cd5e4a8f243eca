/*
 * Registers the task mining services with the dependency injection container and binds two
 * settings classes from configuration. All services are scoped, so one instance of each is created
 * per scope. Within a scope, that instance is shared by everything that depends on it.
 * ITaskMiningOrchestrationService is the only one exposed through an interface; the rest are
 * resolved by their concrete type.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.TaskMining.Fixtures;
using WelveLia.TaskMining.Ingest;
using WelveLia.TaskMining.Matching;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Prompts;

namespace WelveLia.TaskMining.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so registration calls can be chained. Calling it twice adds
    /// duplicate descriptors, and resolution then picks the last one.
    /// </summary>
    public static IServiceCollection AddTaskMining(this IServiceCollection services, IConfiguration configuration)
    {
        // Both section names are top-level keys. If a section is missing, nothing is bound and the
        // options keep their property defaults, such as Enabled being false.
        services.Configure<TaskMiningProcessingSettings>(configuration.GetSection("TaskMiningProcessingSettings"));
        services.Configure<TaskMiningFixtureSettings>(configuration.GetSection("TaskMiningFixtureSettings"));

        services.AddScoped<BundleReader>();
        services.AddScoped<BundleIngestService>();
        services.AddScoped<ApplyIngestService>();
        services.AddScoped<DepartmentMapBuilder>();
        services.AddScoped<TraceUserMatchingService>();
        services.AddScoped<CSharpEngineRunner>();
        services.AddScoped<RunStopService>();
        services.AddScoped<ITaskMiningOrchestrationService, TaskMiningOrchestrationService>();
        services.AddScoped<RecorderNameResolver>();
        services.AddScoped<ShowcaseReadService>();
        services.AddScoped<ProcessReadService>();
        services.AddScoped<ProcessThemeReadService>();
        services.AddScoped<ProcessCompositionService>();
        services.AddScoped<OperationReadService>();
        services.AddScoped<ClusterReadService>();
        services.AddScoped<EmployeeReadService>();
        services.AddScoped<OperationEventsService>();
        services.AddScoped<MonitorReadService>();
        services.AddScoped<TraceScopeResolver>();
        services.AddScoped<OccurrenceAggregator>();
        services.AddScoped<ProcessAnalyticsReadService>();
        services.AddScoped<SearchSettingsService>();
        services.AddScoped<PromptService>();
        // Being scoped, EpochContext is one shared instance for every service resolved in the same
        // scope.
        services.AddScoped<EpochContext>();
        services.AddScoped<EpochReadService>();
        services.AddScoped<ModelStore>();
        services.AddScoped<HashCacheStore>();
        services.AddScoped<ClusterCurationService>();
        services.AddScoped<ShowcaseRenameService>();
        services.AddScoped<FixtureSeedService>();

        return services;
    }
}
