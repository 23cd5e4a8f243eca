/*
 * Wires Hangfire into the application in two stages. AddBackgroundJobs validates the storage
 * settings and registers PostgreSQL-backed Hangfire, the job server and the scoped job classes.
 * UseHangfire then runs on the built application: it prepares the database, mounts the basic-auth
 * dashboard and discards work left by the previous run. It then enqueues one-off jobs and
 * registers recurring ones, including those from the three Setup helpers. Recurring jobs are
 * stored under fixed or derived ids, so each restart overwrites them instead of duplicating them,
 * and a final pass removes retired ids.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.Dashboard;
using Hangfire.PostgreSql;
using Hangfire.States;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WelveLia.AI.Services.Discovery;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Initialization;
using WelveLia.SerializationTypes;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.ProcessModeling.Projections;
using System.Globalization;

namespace WelveLia.Infrastructure.BackgroundJobs
{
    internal static class Startup
    {
        /// <summary>
        /// Static Serilog logger tagged with this class as source context, shared by the storage
        /// notices and the BI export error log.
        /// </summary>
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext(typeof(Startup));

        /// <summary>
        /// Throws if the Storage section lacks a provider name or connection string, so a
        /// misconfigured host fails at startup rather than at its first job. Both checks use
        /// IsNullOrEmpty, so a whitespace-only value passes.
        /// </summary>
        internal static IServiceCollection AddBackgroundJobs(this IServiceCollection services, IConfiguration config)
        {
            var jobServerConfig = config.GetSection("HangfireSettings:Server").Get<BackgroundJobServerOptions>();
            var storageSettings = config.GetSection("HangfireSettings:Storage").Get<HangfireStorageSettings>();

            if (string.IsNullOrEmpty(storageSettings.StorageProvider)) 
                throw new Exception("Hangfire Storage Provider is not configured.");
            
            if (string.IsNullOrEmpty(storageSettings.ConnectionString))  
                throw new Exception("Hangfire Storage Provider ConnectionString is not configured.");

            _logger.Information($"Hangfire: Current Storage Provider : {storageSettings.StorageProvider}");
            _logger.Information($"For more Hangfire storage, visit https://www.hangfire.io/extensions.html");

            // The factory receives the service provider and the global configuration; Hangfire
            // runs it when the configuration is first resolved, not at this call.
            services.AddHangfire((p, m) =>
            {
                // PrepareSchemaIfNecessary lets Hangfire create its own tables. With the sliding
                // invisibility timeout, a fetched job stays hidden from other workers while its
                // worker keeps renewing it, and becomes fetchable again after 30 minutes without
                // renewal. Finished jobs expire after five days.
                m.UsePostgreSqlStorage(storageSettings.ConnectionString, new PostgreSqlStorageOptions
                {
                    PrepareSchemaIfNecessary = true,
                    UseSlidingInvisibilityTimeout = true,
                    InvisibilityTimeout = TimeSpan.FromMinutes(30),
                }).WithJobExpirationTimeout(TimeSpan.FromDays(5));

                // Jobs run under the UI culture that is current when this configuration executes.
                m.UseDefaultCulture(CultureInfo.CurrentUICulture);
                // A failing job is retried up to five times.
                m.UseFilter(new AutomaticRetryAttribute { Attempts = 5 });
            });

            // AddHangfireServer looks up BackgroundJobServerOptions in the container, so settings
            // from the Server section, such as worker count and queues, reach the server through
            // this singleton.
            services.AddSingleton(jobServerConfig);
            
            services.AddHangfireServer();
            // Hangfire activates each job inside its own scope, so scoped job classes get fresh
            // dependencies on every run.
            services.AddScoped<ComparisonRuleSchedulerJob>();
            services.AddScoped<AutonomousHeartbeatService>();
            services.AddScoped<AutonomousHeartbeatJob>();
            services.AddScoped<BusinessProcessObservabilityResumeJob>();
            services.AddScoped<WelveLia.Services.Telemetry.LicenseEventsBackfillJob>();
            services.AddScoped<ProcessMiningLicenseTransitionsJob>();
            // Квартальный агент телеметрии: старт/закрытие квартала — cron-задачи.
            services.AddScoped<WelveLia.Services.Telemetry.Quarterly.MetricsQuarterJob>();
            // Агент BI-экспорта.
            services.AddScoped<BiExportGenerationJob>();
            return services;
        }

        /// <summary>
        /// Compares the provider name case-insensitively; only "postgresql" is accepted and any
        /// other name throws. Unlike AddBackgroundJobs, it leaves schema creation off.
        /// </summary>
        private static IGlobalConfiguration UseDatabase(this IGlobalConfiguration hangfireConfig, string dbProvider, string connectionString, IConfiguration config)
        {
            IGlobalConfiguration dbConfig;

            var provider = dbProvider.ToLowerInvariant();
            if (provider == "postgresql")
            {
                dbConfig = hangfireConfig.UsePostgreSqlStorage(connectionString, new PostgreSqlStorageOptions
                {
                    PrepareSchemaIfNecessary = false,
                });
            }
            else
            {
                throw new Exception($"Hangfire Storage Provider {dbProvider} is not supported.");
            }

            return dbConfig;
        }

        /// <summary>
        /// Database preparation, BI export handling, lock cleanup and the recorder setup are
        /// awaited in sequence before recurring jobs are registered.
        /// </summary>
        public static async Task<IApplicationBuilder> UseHangfire(this IApplicationBuilder app, IConfiguration config)
        {
            var storageSettings = config.GetSection("HangfireSettings:Storage").Get<HangfireStorageSettings>();
            // Runs before anything below touches job storage; the stopping token lets a shutdown
            // during startup cancel it.
            await PostgresDatabaseInitializer.CreateIfNotExistsAsync(
                storageSettings.ConnectionString,
                app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);

            var dashboardOptions = config.GetSection("HangfireSettings:Dashboard").Get<DashboardOptions>();

            // Replaces any authorization filters bound from the Dashboard section with a single
            // basic authentication filter. An absent Credentials key yields a null value.
            dashboardOptions.Authorization = [new HangfireBasicAuthenticationFilter.HangfireCustomBasicAuthenticationFilter
            {
                User = config.GetSection("HangfireSettings:Credentials:User").Value,
                Pass = config.GetSection("HangfireSettings:Credentials:Password").Value
            }];

            app.UseHangfireDashboard(config["HangfireSettings:Route"], dashboardOptions);

            // One scope serves all startup services and is disposed when the method returns. The
            // instances are called directly only for startup work. For expression-based jobs,
            // Hangfire stores just the type, method and arguments and resolves a new instance when
            // the job runs.
            using var scope = app.ApplicationServices.CreateScope();

            var filesService = scope.ServiceProvider.GetRequiredService<FilesService>();
            var auditService = scope.ServiceProvider.GetRequiredService<IAuditService>();
            var licensesService = scope.ServiceProvider.GetRequiredService<ILicensesService>();
            var userTokenService = scope.ServiceProvider.GetRequiredService<IUserTokenService>();
            var backgroundProcessingService = scope.ServiceProvider.GetRequiredService<IBackgroundProcessing>();
            var importUserService = scope.ServiceProvider.GetRequiredService<IImportUserService>();
            var projectionService = scope.ServiceProvider.GetRequiredService<ProjectionsService>();
            var mapCollectorService = scope.ServiceProvider.GetRequiredService<MapCollectorService>();
            var patManager = scope.ServiceProvider.GetRequiredService<IPersonalAccessTokenManager>();
            var regulationStyleFileCleanupService = scope.ServiceProvider.GetRequiredService<RegulationStyleFileCleanupService>();

            // Every recurring job below fires by the server's local time zone rather than UTC.
            var timeZoneOptions = new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Local
            };
            // Jobs that exhaust their attempts are moved to the Failed state instead of being
            // deleted.
            GlobalJobFilters.Filters.Add(new AutomaticRetryAttribute { OnAttemptsExceeded = AttemptsExceededAction.Fail });

            // Every job shown as processing and every job waiting in the default queue is deleted,
            // fetched with count int.MaxValue to get all of them. Other queues, scheduled jobs and
            // recurring definitions are untouched.
            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            monitoringApi.ProcessingJobs(0, int.MaxValue)
                .ForEach(x => BackgroundJob.Delete(x.Key));
            monitoringApi.EnqueuedJobs(EnqueuedState.DefaultQueue, 0, int.MaxValue)
                .ForEach(x => BackgroundJob.Delete(x.Key));

            try
            {
                // Resolution sits inside the try, so a missing service is logged like any other
                // error, and a failure here does not stop startup.
                var biExports = scope.ServiceProvider.GetRequiredService<WelveLia.Infrastructure.Ai.BiExports.BiExportService>();
                await biExports.MarkInterruptedAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "BiExport: незавершённые генерации после перезапуска не переведены в ошибку");
            }

            // Both cleanups finish before any job is enqueued below.
            await backgroundProcessingService.CleanLocks();
            TaskHelper.GetSynchronousResult(userTokenService.ClearScheduledJobsWithExpiredTokensAsync());

            // Add background job on start up
            BackgroundJob.Enqueue(() => filesService.ClearTempFiles());
            BackgroundJob.Enqueue<WelveLia.Services.Telemetry.LicenseEventsBackfillJob>(
                job => job.Execute(CancellationToken.None));
            // Runs the quarter check at each start, in addition to the cron boundaries below.
            BackgroundJob.Enqueue<WelveLia.Services.Telemetry.Quarterly.MetricsQuarterJob>(
                job => job.EnsureQuarterStartedAsync(CancellationToken.None));

            // Six-field cron with seconds first: 00:00:00 on the 1st of January, April, July and
            // October.
            RecurringJob.AddOrUpdate<WelveLia.Services.Telemetry.Quarterly.MetricsQuarterJob>(
                "MetricsQuarter.Start",
                job => job.StartQuarterAsync(CancellationToken.None),
                "0 0 0 1 1,4,7,10 *",
                timeZoneOptions);

            // 23:59:59 on the last day (L) of March, June, September and December, one second
            // before the next Start fires.
            RecurringJob.AddOrUpdate<WelveLia.Services.Telemetry.Quarterly.MetricsQuarterJob>(
                "MetricsQuarter.End",
                job => job.EndQuarterAsync(CancellationToken.None),
                "59 59 23 L 3,6,9,12 *",
                timeZoneOptions);


            // Awaited because the recorder setup reads settings first; the other two helpers only
            // register jobs.
            await SetupRecorderJobs(scope, licensesService, timeZoneOptions);
            SetupUserLicensesJobs(licensesService, timeZoneOptions);
            SetupMapAndProjectionsJobs(projectionService, mapCollectorService, timeZoneOptions);

            // Регулярные задачи на обновление данных в базе
            RecurringJob.AddOrUpdate("FilesService.ClearTempFiles", () => filesService.ClearTempFiles(), Cron.Daily, timeZoneOptions);
            RecurringJob.AddOrUpdate("UsersService.ClearUserTokensAsync", () => userTokenService.ClearUserTokensAsync(CancellationToken.None), Cron.Daily, timeZoneOptions);
            RecurringJob.AddOrUpdate("UsersService.ClearSecurityAuditRecords", () => auditService.ClearSecurityAuditRecords(), Cron.Daily, timeZoneOptions);
            // The argument true is stored with the job and passed to every daily run.
            RecurringJob.AddOrUpdate("ImportUsersFromActiveDirectory", () => importUserService.ImportUsersFromActiveDirectory(true, CancellationToken.None), Cron.Daily, timeZoneOptions);
            RecurringJob.AddOrUpdate("RevokeExpiredTokens", () => patManager.RevokeExpiredTokens(CancellationToken.None), Cron.Daily, timeZoneOptions);
            // Файлы правок документов: чистка «осиротевших» файлов стилей
            RecurringJob.AddOrUpdate("RegulationStyleFileCleanupService.CleanupOrphanedStyleFiles", () => regulationStyleFileCleanupService.CleanupOrphanedStyleFiles(CancellationToken.None), Cron.Weekly, timeZoneOptions);
            // Автоматические сравнения по расписанию.
            RecurringJob.AddOrUpdate<ComparisonRuleSchedulerJob>("ComparisonRuleScheduler.Tick", job => job.RunAsync(CancellationToken.None), Cron.Hourly, timeZoneOptions);

            // Process Observability resume: runs every 30 minutes.
            RecurringJob.AddOrUpdate<BusinessProcessObservabilityResumeJob>(
                "BusinessProcessObservabilityResume.Tick",
                job => job.RunAsync(CancellationToken.None),
                "0,30 * * * *",
                timeZoneOptions);

            // AI-Agent autonomous heartbeat: runs every 15 minutes.
            RecurringJob.AddOrUpdate<AutonomousHeartbeatJob>(
                "AutonomousHeartbeat.Tick",
                job => job.RunAsync(CancellationToken.None),
                "*/15 * * * *",
                timeZoneOptions);

            // Retired recurring jobs are removed on every start. Matching is by substring, so any
            // id that merely contains one of these names is removed too. This runs after the
            // registrations above, so none of their ids may contain these names.
            using var connectionHF = JobStorage.Current.GetConnection();
            foreach (var recurringJob in connectionHF.GetRecurringJobs())
                if (recurringJob.Id.Contains("RemoveCanceledTrails") ||
                    recurringJob.Id.Contains("RecalculateTreeNumbers") ||
                    recurringJob.Id.Contains("CalculateCaseMetrics") ||
                    recurringJob.Id.Contains("PublishPlannedNodes") ||
                    recurringJob.Id.Contains("CalculateMetricsForAllProjects") ||
                    recurringJob.Id.Contains("AdminAccessRelationships") ||
                    recurringJob.Id.Contains("ParseGrayRecordsToLogs") ||
                    recurringJob.Id.Contains("LoadAndMarkupLogsInRules") ||
                    recurringJob.Id.Contains("MarkupGrayRecorderLogsByRules") ||
                    recurringJob.Id.Contains("KillMaps") || 
                    recurringJob.Id.Contains("SaveDailyAllocations") ||
                    recurringJob.Id.Contains("BusinessProcessLicenseAvailability"))
                    RecurringJob.RemoveIfExists(recurringJob.Id);

            return app;
        }

        /// <summary>
        /// Registers daily cleanup of projections and maps, plus a compaction job every minute.
        /// </summary>
        private static void SetupMapAndProjectionsJobs(
            ProjectionsService projectionsService,
            MapCollectorService mapCollectorService,
            RecurringJobOptions timeZoneOptions)
        {
            // Проекции
            RecurringJob.AddOrUpdate(() => projectionsService.ClearDeletedProjections(), Cron.Daily, timeZoneOptions);

            // Карты
            RecurringJob.AddOrUpdate("MapCollectorService.CleanupDeletedBranchData", () => mapCollectorService.CleanupDeletedBranchData(), Cron.Daily, timeZoneOptions);
            RecurringJob.AddOrUpdate("MapCollectorService.CleanupDeletedMaps", () => mapCollectorService.CleanupDeletedMaps(), Cron.Daily, timeZoneOptions);
            // Registered against the interface, so whichever implementation the container maps to
            // ICompactionService runs each minute.
            RecurringJob.AddOrUpdate<WelveLia.Infrastructure.HotLayer.ICompactionService>("CompactionService.CompactInactiveAggregates", job => job.CompactInactiveAggregatesAsync(CancellationToken.None), Cron.Minutely, timeZoneOptions);
        }

        /// <summary>
        /// Removes the heartbeat-from-cache jobs, then adds or removes the task monitor jobs
        /// according to the stored settings.
        /// </summary>
        private static async Task SetupRecorderJobs(IServiceScope scope, ILicensesService licensesService, RecurringJobOptions timeZoneOptions)
        {
            using (var connection = JobStorage.Current.GetConnection())
            {
                var recurringJobs = connection.GetRecurringJobs();
                foreach (var job in recurringJobs)
                {
                    var id = job.Id;
                    switch (id)
                    {
                        // A pattern case with a when guard: ids containing
                        // PutRecordersHeartbeatFromCache are removed, and any other id is left
                        // alone.
                        case string template
                            when template.Contains("PutRecordersHeartbeatFromCache"):
                            {
                                RecurringJob.RemoveIfExists(id);
                            }
                            break;
                    }
                }
            }

            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var settings = await settingsService.GetTaskMonitorSettings();
            
            // Jobs are removed when the Enabled key is absent or parses as false. bool.Parse
            // accepts only "true" or "false" in any letter case, with surrounding whitespace
            // trimmed. A value such as "1" throws, which aborts UseHangfire.
            if (!settings.Setting.TryGetValue("Enabled", out var enabled) || 
                !bool.Parse(enabled.Value))
            {
                settingsService.RemoveTmRecurringJobs();
                return;
            }

            // Receives the scope so it can resolve services while the scope is still alive.
            settingsService.AddTmRecurringJobs(scope, timeZoneOptions);
        }

        private static void SetupUserLicensesJobs(ILicensesService licensesService, RecurringJobOptions timeZoneOptions)
        {
            // Runs once per start, in addition to the daily checks below.
            BackgroundJob.Enqueue(() => licensesService.CollectAllConcurrentLicenses());
            // Ids are derived from the interface and method names. Cron.Daily fires at 00:00,
            // ahead of the 00:05 and 00:30 jobs.
            RecurringJob.AddOrUpdate(() => licensesService.CheckUserLicensesValidity(), Cron.Daily, timeZoneOptions);
            RecurringJob.AddOrUpdate(() => licensesService.CheckUserLicensesExperation(), "30 0 * * *", timeZoneOptions); // каждый день в 00:30
            
            // Named job at 00:05, between the midnight validity check and the 00:30 expiry check.
            RecurringJob.AddOrUpdate<ProcessMiningLicenseTransitionsJob>(
                "ProcessMiningLicenseTransitions.Log",
                job => job.RunAsync(CancellationToken.None),
                "5 0 * * *", // каждый день в 00:05
                timeZoneOptions
            );
        }
    }
}
