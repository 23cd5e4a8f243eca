/*
 * Registers the task recorder and task-mining services with the dependency injection container,
 * binds the "TaskMiningSettings" section, and wires in-process producer/consumer pipelines. For
 * each event stream, one channel is created up front and shared as a singleton, along with its
 * writer and its reader, so every scope that injects the writer feeds the same queue. The hosted
 * services are added after the channels, and the ClickHouse migration components are registered
 * last. The method only describes the container and does no work itself, so it must run before the
 * service provider is built.
 */
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Domain.TaskRecorder.Events;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Clickhouse.Repositories.Impl;
using WelveLia.Application.Interfaces.TaskMining;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services;
using WelveLia.Services.RawSqlService;
using WelveLia.Services.RawSqlService.Impl;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.TaskMining.Migrations;
using WelveLia.Services.Hypothesis;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Telemetry;
using WelveLia.Services.Telemetry.HostedServices;
using WelveLia.Services.TaskMining.HostedServices;
using WelveLia.Services.TaskMining.Markup;
using ChannelWriter = System.Threading.Channels.ChannelWriter<WelveLia.InputModels.TaskRecorder.CreateUserTaskRecordRequest>;

namespace WelveLia.BusinessLayers.TaskRecoreder;

internal static class Startup
{
    /// <summary>
    /// Extension entry point that returns the same collection so that calls can be chained. Most
    /// application services are scoped, so each request gets fresh instances, while resolvers, the
    /// connection factory, the naming service and the migration components are singletons shared
    /// across the process.
    /// </summary>
    internal static IServiceCollection AddTaskRecorderServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<TaskRecordersResolver>();
        services.AddScoped<ITaskRecorderService, TaskRecorderService>();
        services.AddScoped<ITaskRecorderAuthService, TaskRecorderAuthService>();

        services.AddSingleton<TaskRecordersResolver>();
        
        services.AddScoped<ITaskRecordService, TaskRecordService>();
        services.AddScoped<ITaskRecordSeriesService, TaskRecordSeriesService>();
        services.AddScoped<ISourceSnapshotReader, ShowcaseSourceSnapshotReader>();
        services.AddScoped<IAutomationCandidateService, AutomationCandidateService>();
        services.AddScoped<ITaskRecorderExportService, TaskRecorderExportService>();
        services.AddScoped<AutomationCandidateExportService>();
        services.AddScoped<AutomationCandidateSeriesDraftService>();
        services.AddScoped<BpmnDiagramTemplatesProvider>();
        services.AddScoped<CompiledMapWriter>();
        services.AddScoped<BpmnNotationCatalog>();
        services.AddScoped<ProcessMapExportService>();
        services.AddScoped<OptimizationHypothesisService>();
        services.AddScoped<IOptimizationWorkdayContextSource, OptimizationWorkdayContextSource>();
        services.AddScoped<ITaskRecorderProjectService, TaskRecorderProjectService>();
        services.AddScoped<ITaskRecorderProjectLogService, TaskRecorderProjectLogService>();
        services.AddScoped<ITaskRecorderUniversalService, TaskRecorderUniversalService>();
        services.AddScoped<IRankedActionsService, RankedActionsService>();
        services.AddScoped<IDarkRecorderService, DarkRecorderService>();
        services.AddScoped<IWorkingProgramOhsService, WorkingProgramOhsService>();
        services.AddScoped<IWorkingProgramGroupService, WorkingProgramGroupService>();
        services.AddScoped<IWorkingProgramValidationService, WorkingProgramValidationService>();
        services.AddScoped<IProcessEstimateService, ProcessEstimateService>();
        services.AddScoped<IAiClassificationService, AiClassificationService>();
        services.AddScoped<IClassifiedProgramsService, ClassifiedProgramsService>();
        services.AddScoped<ITaskMiningMonitoringService, TaskMiningMonitoringService>();
        services.AddScoped<ITaskMiningDataScopeService, TaskMiningDataScopeService>();
        services.AddScoped<IDetectProcessNamesService, DetectProcessNamesService>();
        services.AddScoped<IBaseHypothesisService<TaskMiningHypothesis, Guid>, TaskMiningHypothesisService>();
        services.AddScoped<IRecorderCalendarService, RecorderCalendarService>();
        services.AddScoped<ISyncCalendarService, SyncCalendarService>();
        services.AddScoped<IWorkdayPhotoService, WorkdayPhotoService>();
        services.AddScoped<IProjectSearchSettingsService, ProjectSearchSettingsService>();
        services.AddScoped<IMarkupService, MarkupService>();
        services.AddScoped<ILogMarkupAlgorithmFactory, LogMarkupAlgorithmFactory>();

        // Binds the section for consumers that inject IOptions<TaskMiningSettings>. This binding
        // is separate from the one-off read below that sizes the channels.
        services.Configure<TaskMiningSettings>(configuration.GetSection("TaskMiningSettings"));

        services.AddSingleton<ClickhouseConnectionFactory>();
        services.AddScoped<IGrayLogRepository, GrayLogRepository>();
        services.AddScoped<MonitorsShowcaseService>();
        services.AddScoped<IWorkingProgramsRepository, WorkingProgramsRepository>();
        services.AddSingleton<IRecordingRuleNamingService, RecordingRuleNamingService>();
        services.AddScoped<IRecordingRulesService, RecordingRulesService>();
        services.AddScoped<RecorderPolicyService>();
        services.AddScoped<RecorderUpdaterService>();
        
        services.AddScoped<IRawSqlWriter, ClickhouseRawSqlWriter>();

        // Reads the section once, at registration time, because channel capacities are fixed when
        // a channel is created and later configuration reloads cannot change them. If the section
        // is missing, Get returns null, so the fallback supplies the defaults 5000, 2000 and 1000.
        var options = configuration
                          .GetSection("TaskMiningSettings")
                          .Get<TaskMiningSettings>()
                      ?? new TaskMiningSettings();

        // A bounded channel with Wait mode gives backpressure: once the capacity, 5000 by default,
        // is reached, WriteAsync waits for space and TryWrite returns false, so no item is
        // dropped. SingleReader = true lets the channel optimise for exactly one consumer, so only
        // one component may read from it.
        var darkRecorderChannel = Channel.CreateBounded<CreateUserTaskRecordRequest>(new BoundedChannelOptions(options.DarkRecorderChannelCapacity)
        {
            SingleWriter = false,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });

        // The channel, its writer and its reader are registered as three separate singleton
        // services over one instance. Producers can then depend on the writer alone and the
        // consumer on the reader alone.
        services.AddSingleton(darkRecorderChannel);
        // The alias at the top names the writer type as
        // ChannelWriter<CreateUserTaskRecordRequest>, so resolving that writer type gives this
        // channel's writer.
        services.AddSingleton<ChannelWriter>(darkRecorderChannel.Writer);
        services.AddSingleton(darkRecorderChannel.Reader);

        // Each item is a whole list of activity requests, so the default capacity of 2000 counts
        // batches, not single activities.
        var tickActivityChannel = Channel.CreateBounded<List<CreateUserActivityRequest>>(new BoundedChannelOptions(options.TickRecorderChannelCapacity)
        {
            SingleWriter = false,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });

        services.AddSingleton(tickActivityChannel);
        // The service type is inferred as ChannelWriter<List<CreateUserActivityRequest>>.
        // Injecting a writer of a single CreateUserActivityRequest will not resolve to this
        // channel.
        services.AddSingleton(tickActivityChannel.Writer);
        services.AddSingleton(tickActivityChannel.Reader);

        // Sized by TaskRecorderOhsChannelCapacity, 1000 by default, and blocks writers the same
        // way when full.
        var ohsUpdatedChannel = Channel.CreateBounded<OhsUpdatedEvent>(new BoundedChannelOptions(options.TaskRecorderOhsChannelCapacity)
        {
            SingleWriter = false,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });

        services.AddSingleton(ohsUpdatedChannel);
        services.AddSingleton(ohsUpdatedChannel.Writer);
        services.AddSingleton(ohsUpdatedChannel.Reader);

        // The telemetry channels are unbounded, so writes always succeed immediately. The cost is
        // that the queue grows in memory without limit if its reader falls behind.
        var telemetryActionsChannel = Channel.CreateUnbounded<TelemetryActionsEvent>(new UnboundedChannelOptions
        {
            SingleWriter = false,
            SingleReader = true
        });
        
        services.AddSingleton(telemetryActionsChannel);
        services.AddSingleton(telemetryActionsChannel.Writer);
        services.AddSingleton(telemetryActionsChannel.Reader);
        
        var userActionsTelemetryChannel = Channel.CreateUnbounded<UserActionsEvent>(new UnboundedChannelOptions
        {
            SingleWriter = false,
            SingleReader = true
        });

        services.AddSingleton(userActionsTelemetryChannel);
        services.AddSingleton(userActionsTelemetryChannel.Writer);
        services.AddSingleton(userActionsTelemetryChannel.Reader);

        // Hosted services start in the order they are registered, after the singletons they depend
        // on can be resolved.
        services.AddHostedService<UserActivityConsumerBackgroundService>();
        services.AddHostedService<TaskRecordConsumerBackgroundService>();
        services.AddHostedService<TaskRecorderOhsConsumerBackgroundService>();
        services.AddHostedService<TelemetryConsumerBackgroundService>();
        services.AddHostedService<TelemetryUserActionsWorker>();
        
        // The migrator and the runner are singletons, but the transfer service is scoped. A
        // singleton that needs it must create a scope rather than inject it directly.
        services.AddSingleton<IClickHouseDataMigrator, ClickHouseDataMigrator>();
        services.AddScoped<IClickhouseTransferService, ClickhouseTransferService>();
        services.AddSingleton<IBackgroundMigrationRunner, BackgroundMigrationRunner>();
        services.AddHostedService<ClickhouseMigrationBackgroundService>();
    
        return services;
    }
}
