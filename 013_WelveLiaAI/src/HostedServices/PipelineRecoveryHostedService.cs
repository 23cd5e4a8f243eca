using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.AI.HostedServices
{
    /// <summary>
    /// Восстанавливает состояние прогонов, застрявшее из-за падения сервера.
    /// Прогоны и задачи загрузки исполняются в памяти процесса — при перезапуске
    /// они обрушиваются, но в БД остаются незавершёнными.
    ///
    /// Перезапущенный процесс обязан поднять состояние честно:
    /// - прогоны «Running», начатые до старта процесса → «Failed» с указанием причины;
    /// - задачи загрузки «Materializing» → «Completed»;
    /// - прерванная задача загрузки, дошедшая до запуска прогона, завершается
    ///   с предупреждением, что прогон не запущен;
    /// - inline-задача помечается Failed, её спул удаляется, а недобитый граф
    ///   обрезается через IOcelEventStore.DeleteByIngestionJobAsync;
    /// - прочие прерванные задачи возвращаются в Pending, и очередь загрузки
    ///   получает уведомление.
    /// </summary>
    public sealed class PipelineRecoveryHostedService : IHostedService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<PipelineRecoveryHostedService> _logger;
        private readonly IDateTimeProvider? _dateTimeProvider;
        private readonly IIngestionJobQueue? _queue;
        private readonly IEventLogSpool? _spool;

        /// <summary>
        /// Причина провала прогона или inline-задачи загрузки, прерванных
        /// перезапуском сервера.
        /// </summary>
        public const string InterruptedByRestart = "Прогон прерван перезапуском сервера";

        /// <summary>
        /// Предупреждение задачи загрузки, граф которой построен, но прогон
        /// по нему не запустился из-за перезапуска сервера.
        /// </summary>
        public const string LaunchInterruptedByRestart = "Прогон не запущен: сервер был перезапущен";

        public PipelineRecoveryHostedService(
            IServiceScopeFactory scopeFactory,
            ILogger<PipelineRecoveryHostedService> logger,
            IDateTimeProvider? dateTimeProvider = null,
            IIngestionJobQueue? queue = null,
            IEventLogSpool? spool = null)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _dateTimeProvider = dateTimeProvider;
            _queue = queue;
            _spool = spool;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // StartTime is local time, so it is converted to UTC before being compared with
            // StartedAt. Records started before this moment belong to the previous process.
            var processStartedAtUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();

            // Errors are logged and swallowed. An exception thrown from StartAsync would stop the
            // host from starting, so a failed recovery must not block startup.
            try
            {
                await RunOnceAsync(processStartedAtUtc, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Восстановление состояния прогонов после перезапуска не выполнено");
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
            => Task.CompletedTask;

        /// <summary>
        /// Одна проходка восстановления. Возвращает число восстановленных
        /// прогонов и задач загрузки.
        /// </summary>
        public async Task<(int Runs, int Jobs)> RunOnceAsync(
            DateTime processStartedAtUtc,
            CancellationToken cancellationToken)
        {
            // The DbContext and the event store come from their own scope, which is disposed when
            // this pass ends.
            await using var scope = _scopeFactory.CreateAsyncScope();

            // GetService rather than GetRequiredService: without a registered AiDbContext,
            // recovery does nothing and returns (0, 0).
            var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
            if (dbContext == null)
                return (0, 0);

            var now = _dateTimeProvider?.UtcNow ?? DateTime.UtcNow;
            var runningStatus = DiscoveryStatus.Running.ToString();

            // Прошлый процесс, чтобы считать только «осиротевшие» записи.
            var staleRuns = await dbContext.DiscoveryPipelineRuns
                .Where(run => run.Status == runningStatus
                           && run.StartedAt < processStartedAtUtc)
                .ToListAsync(cancellationToken);

            foreach (var run in staleRuns)
            {
                run.Status = DiscoveryStatus.Failed.ToString();
                run.Error = InterruptedByRestart;
                run.CompletedAt = now;
                // The cast truncates fractional milliseconds. Example: started at 10:00:00 and
                // recovered at 10:00:05.5 gives 5500.
                run.DurationMs = (long)(now - run.StartedAt).TotalMilliseconds;
            }

            // Unlike runs, there is no start-time filter here. Every job in Materializing when
            // this pass runs is counted.
            var staleJobs = await dbContext.IngestionJobs
                .Where(job => job.Status == IngestionStatus.Materializing)
                .ToListAsync(cancellationToken);

            foreach (var job in staleJobs)
                job.Status = IngestionStatus.Completed;

            // Загрузки, прерванные падением прошлого процесса.
            var stalePending = await dbContext.IngestionJobs
                .Where(job => job.Source != IngestionSource.ManualUpload
                           && (job.StartedAt == null || job.StartedAt < processStartedAtUtc)
                           && (job.Status == IngestionStatus.Pending
                               || (job.Status == IngestionStatus.Processing
                                   && job.Stage < IngestionStage.Done)))
                .ToListAsync(cancellationToken);

            // This may be null. In that case partial graphs of interrupted inline jobs are not
            // trimmed.
            var ocelEventStore = scope.ServiceProvider.GetService<IOcelEventStore>();

            foreach (var job in stalePending)
            {
                // If Parse yields null, request?.Inline is not true, so the job falls through to
                // Pending.
                var request = IngestionJobRequest.Parse(job.RequestJson);

                // Граф уже построен — не запустился только прогон.
                if (job.Stage >= IngestionStage.StartingDiscovery)
                {
                    // This check comes before the inline check, so an inline job that has already
                    // reached StartingDiscovery is completed with a warning rather than failed.
                    // ??= keeps an existing completion time.
                    job.Status = IngestionStatus.Completed;
                    job.Stage = IngestionStage.Done;
                    job.CompletedAt ??= now;
                    job.SpoolId = null;
                    var warnings = IngestionProgressReporter.DeserializeWarnings(job.WarningsJson);
                    warnings.Add(LaunchInterruptedByRestart);
                    job.WarningsJson = IngestionProgressReporter.SerializeWarnings(warnings);
                    continue;
                }

                // Inline-загрузка не переживает процесс: повторять её нечем.
                if (request?.Inline == true)
                {
                    job.Status = IngestionStatus.Failed;
                    job.Error = InterruptedByRestart;
                    job.CompletedAt = now;

                    if (job.SpoolId != null)
                    {
                        // The spool is deleted before the id is cleared. Without a spool service,
                        // only the id is cleared.
                        _spool?.Delete(job.SpoolId);
                        job.SpoolId = null;
                    }

                    // Only jobs stopped in Converting or Materializing have their graph trimmed.
                    if (job.Stage is IngestionStage.Converting or IngestionStage.Materializing
                        && ocelEventStore != null)
                    {
                        await ocelEventStore.DeleteByIngestionJobAsync(
                            job.BusinessProcessId, job.Id, cancellationToken);
                    }

                    continue;
                }

                // Non-inline jobs that stopped before StartingDiscovery are queued again from the
                // start.
                job.Status = IngestionStatus.Pending;
            }

            if (staleRuns.Count > 0 || staleJobs.Count > 0 || stalePending.Count > 0)
            {
                // A single SaveChanges commits all recovered runs and jobs together. It is skipped
                // when nothing was found.
                await dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogWarning(
                    "Восстановление после перезапуска: прогонов помечено Failed — {Runs}, задач возвращено в Completed — {Jobs}, загрузок возобновлено — {Uploads}",
                    staleRuns.Count, staleJobs.Count, stalePending.Count);
            }

            // Notify comes after SaveChanges, so queue workers see the Pending status already
            // committed.
            if (stalePending.Count > 0)
                _queue?.Notify();

            // The job count combines Materializing jobs with resumed, completed and failed
            // uploads.
            return (staleRuns.Count, staleJobs.Count + stalePending.Count);
        }
    }
}
