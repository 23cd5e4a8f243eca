/*
 * Writes prepared event traces into the OCEL store for a business process and drives the linked
 * ingestion job through its statuses. On "EventLogPrepared" it reads the traces and job metadata
 * from the shared discovery context and claims the job by moving it to Materializing. It then
 * writes the events through the materializer, rebuilds the employee overlay and marks the job
 * Completed; any failure other than cancellation marks the job Failed and rethrows. Every path
 * that returns emits one "OcelMaterialized" signal, so modules reacting to it still run. These
 * paths include empty input, a resume run, a job claimed by another worker and events already
 * stored. Status writes use a bulk UPDATE on relational providers and a tracked entity otherwise.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.Mining.Models;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Identity;

namespace WelveLia.AI.Services.Discovery.Modules;

public sealed class OcelMaterializationModule : IDiscoveryModule
{
    private readonly AiDbContext dbContext;
    private readonly IOcelEventStore ocelStore;
    private readonly IOcelMaterializer materializer;
    private readonly IEmployeeOcelProjector employeeProjector;
    private readonly ILogger<OcelMaterializationModule> logger;

    public OcelMaterializationModule(
        AiDbContext dbContext,
        IOcelEventStore ocelStore,
        IOcelMaterializer materializer,
        IEmployeeOcelProjector employeeProjector,
        ILogger<OcelMaterializationModule> logger)
    {
        this.dbContext = dbContext;
        this.ocelStore = ocelStore;
        this.materializer = materializer;
        this.employeeProjector = employeeProjector;
        this.logger = logger;
    }

    public string Name => "OcelMaterialization";
    public string Purpose => "Извлечение объектов из событий, запись в OCEL store";
    public IReadOnlyList<string> ReactsTo => new[] { "EventLogPrepared" };
    public IReadOnlyList<string> Produces => new[] { "OcelMaterialized" };

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        // Missing or empty traces still emit the signal, so the downstream modules proceed; the
        // job status is not touched on this path.
        if (traces == null || traces.Count == 0)
        {
            logger.LogInformation("OcelMaterialization: нет трейсов, пропускаем материализацию");
            return new[] { Signal.Create("OcelMaterialized", context.Id) };
        }

        // Resume-path: если события уже материализованы, прогоняем только
        // детерминированный Employee-overlay.
        if (context.GetValueOrDefault<bool>("ocel.reuseMaterialized"))
        {
            logger.LogInformation(
                    "OcelMaterialization: BusinessProcessId={BusinessProcessId} — события уже материализованы, обновляется только Employee-overlay",
                context.BusinessProcessId);
            await employeeProjector.RebuildAsync(context.BusinessProcessId, cancellationToken);
            return new[] { Signal.Create("OcelMaterialized", context.Id) };
        }

        var jobMetadata = context.Get<IngestionJobMetadata>("ingestion.jobMetadata");
        // "unknown" — обнаруживаемый дефолт, а не легитимное значение:
        // корректный entry-point всегда передает jobMetadata.
        var sourceSystem = !string.IsNullOrWhiteSpace(jobMetadata?.SourceSystemTag)
            ? jobMetadata!.SourceSystemTag!
            : "unknown";

        // Only a warning: the run continues, and MaterializeAsync then skips writing events
        // because there is no job id to attach them to.
        if (jobMetadata == null)
        {
            logger.LogWarning(
                "OcelMaterialization: IngestionJobMetadata отсутствует в context (BusinessProcessId={BusinessProcessId}, ContextId={ContextId}). " +
                "Source-system events помечены как '{UnknownSource}'. Проверьте entry-point (должен быть StartDiscoveryFromIngestionAsync).",
                context.BusinessProcessId, context.Id, "unknown");
        }

        if (jobMetadata != null)
        {
            // Атомарный захват job: UPDATE ... WHERE status IN
            // (Pending, Receiving, Completed) — Completed допускается для resume-path.
            var acquired = await TryAcquireMaterializationLockAsync(jobMetadata.JobId, cancellationToken);
            // A failed claim means the job row is missing or its status is outside Pending,
            // Receiving and Completed. Only Failed and Cancelled abort the run. Any other status,
            // or a missing row, is treated as a claim by another worker, and the signal is
            // returned without writing.
            if (!acquired)
            {
                // The cast to a nullable status makes a missing row yield null rather than the
                // enum's default value, which could be mistaken for a real status.
                var currentStatus = await dbContext.IngestionJobs
                    .Where(job => job.Id == jobMetadata.JobId)
                    .Select(job => (IngestionStatus?)job.Status)
                    .FirstOrDefaultAsync(cancellationToken);

                if (currentStatus is IngestionStatus.Failed or IngestionStatus.Cancelled)
                {
                    throw new InvalidOperationException(
                        $"Материализация OCEL не выполнена: задание загрузки {jobMetadata.JobId} " +
                        $"в статусе {currentStatus}. Загрузите журнал заново — прогон без него бессмысленен.");
                }

                logger.LogInformation(
                    "OcelMaterialization: Skipped — job {JobId} материализуется другим worker'ом",
                    jobMetadata.JobId);
                return new[] { Signal.Create("OcelMaterialized", context.Id) };
            }
        }

        // The catch below acts only when a job exists. Without metadata, exceptions propagate with
        // no status change. A cancellation bypasses the filter, so the job keeps whatever status
        // it had, for example Materializing.
        try
        {
            if (jobMetadata != null)
            {
                // События, уже записанные предыдущей попыткой (упала после
                // materializer, но до обновления статуса), — переиспользуем,
                // чтобы не получить ложный Failed.
                bool existing = await ocelStore.HasEventsForIngestionJobAsync(
                    context.BusinessProcessId, jobMetadata.JobId, cancellationToken);
                if (existing)
                {
                    logger.LogInformation(
                        "OcelMaterialization: Skipped — события job {JobId} уже в OCEL store (предыдущая попытка записала, но не обновила статус). Фиксируем Status=Completed.",
                        jobMetadata.JobId);
                    await SetJobFinalStatusAsync(jobMetadata.JobId, IngestionStatus.Completed, null, cancellationToken);
                    return new[] { Signal.Create("OcelMaterialized", context.Id) };
                }
            }

            return await MaterializeAsync(traces, context, jobMetadata, sourceSystem, cancellationToken);
        }
        catch (Exception ex) when (jobMetadata != null && ex is not OperationCanceledException)
        {
            logger.LogError(ex, "OcelMaterialization: упало для job {JobId}, статус → Failed", jobMetadata.JobId);
            // The exception message becomes the job's Error text, and the bare throw rethrows the
            // original exception to the caller.
            await SetJobFinalStatusAsync(jobMetadata.JobId, IngestionStatus.Failed, ex.Message, cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Записывает события в OCEL store, перестраивает Employee-overlay
    /// и фиксирует Status=Completed для задания загрузки.
    /// </summary>
    private async Task<IReadOnlyList<Signal>> MaterializeAsync(
        IReadOnlyList<EventTrace> traces,
        DiscoveryContext context,
        IngestionJobMetadata? jobMetadata,
        string sourceSystem,
        CancellationToken cancellationToken)
    {
        // Without metadata no events are written, yet the overlay is still rebuilt and the signal
        // is still sent.
        if (jobMetadata != null)
        {
            await materializer.MaterializeAsync(context.BusinessProcessId, traces, sourceSystem, jobMetadata.JobId, cancellationToken);
        }
        else
        {
            logger.LogWarning(
                "OcelMaterialization: прогон без задачи загрузки (BusinessProcessId={BusinessProcessId}) — запись событий пропущена",
                context.BusinessProcessId);
        }

        context.Set("mining.traces", traces);

        // The rebuild runs after the event write and before Completed is set. If it throws, the
        // catch in ProcessAsync marks the job Failed even though its events are already in the
        // store.
        await employeeProjector.RebuildAsync(context.BusinessProcessId, cancellationToken);

        if (jobMetadata != null)
        {
            await SetJobFinalStatusAsync(
                jobMetadata.JobId,
                IngestionStatus.Completed,
                null,
                cancellationToken);
        }

        return new[] { Signal.Create("OcelMaterialized", context.Id) };
    }

    /// <summary>
    /// Claims the job only from Pending, Receiving or Completed. On relational providers this is
    /// one conditional UPDATE, so when two workers race only one sees a row updated. Other
    /// providers load the tracked entity, check its status and save it.
    /// </summary>
    private async Task<bool> TryAcquireMaterializationLockAsync(Guid jobId, CancellationToken cancellationToken)
    {
        if (dbContext.Database.IsRelational())
        {
            var rowsUpdated = await dbContext.IngestionJobs
                .Where(job => job.Id == jobId
                              && (job.Status == IngestionStatus.Pending
                                  || job.Status == IngestionStatus.Receiving
                                  || job.Status == IngestionStatus.Completed))
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(job => job.Status, IngestionStatus.Materializing),
                    cancellationToken);
            // The filter matches by Id, so at most one row changes; 0 means the job is missing or
            // in a non-claimable status.
            return rowsUpdated == 1;
        }

        var job = await dbContext.IngestionJobs.FindAsync([jobId], cancellationToken);
        if (job == null)
        {
            // An unknown job id counts as not acquired, the same result the relational path gives.
            return false;
        }

        if (job.Status is not (IngestionStatus.Pending or IngestionStatus.Receiving or IngestionStatus.Completed))
        {
            return false;
        }

        job.Status = IngestionStatus.Materializing;
        await dbContext.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Overwrites the status, the CompletedAt time and the Error text with no check on the current
    /// status. Passing a null error clears any earlier message, and a missing job id is silently
    /// ignored.
    /// </summary>
    private async Task SetJobFinalStatusAsync(
        Guid jobId,
        IngestionStatus finalStatus,
        string? error,
        CancellationToken cancellationToken)
    {
        // Captured once before the provider branch, so each path stores the same UTC instant.
        var completedAtUtc = DateTime.UtcNow;
        if (dbContext.Database.IsRelational())
        {
            await dbContext.IngestionJobs
                .Where(job => job.Id == jobId)
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(job => job.Status, finalStatus)
                        .SetProperty(job => job.CompletedAt, completedAtUtc)
                        .SetProperty(job => job.Error, error),
                    cancellationToken);
            return;
        }

        var job = await dbContext.IngestionJobs.FindAsync([jobId], cancellationToken);
        if (job == null)
        {
            return;
        }

        job.Status = finalStatus;
        job.CompletedAt = completedAtUtc;
        job.Error = error;
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
