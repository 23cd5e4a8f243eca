/*
 * Manages the single BI export row kept per business process: reading its view, queueing
 * generation, deleting it and failing exports left unfinished. Each public operation reads or
 * writes the export row through the database context. It combines that row with a fingerprint of
 * the process's sources to build the view returned to callers. Generation is handed to the job
 * scheduler only after the row is saved as Pending. Deletion drops the published tables by export
 * number and writes an audit event.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.BiExports;
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.Infrastructure.Ai.BiExports;

public sealed class BiExportService(
    AiDbContext aiDbContext,
    BiExportSources sources,
    IBiExportJobScheduler scheduler,
    BiExportTablePublisher publisher,
    IBusinessActivityAudit audit,
    IDateTimeProvider clock,
    ILogger<BiExportService> logger)
{
    /// <summary>
    /// Returns null only when the process does not exist. A process without an export still gets a
    /// view built from a null row.
    /// </summary>
    public async Task<BiExportView?> GetAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        var exists = await aiDbContext.BusinessProcesses
            .AnyAsync(process => process.Id == businessProcessId, cancellationToken);

        return exists ? await ViewAsync(businessProcessId, cancellationToken) : null;
    }

    /// <summary>
    /// Queues a (re)generation: the process keeps its one export row and its number; a new row takes
    /// the next number of the tenant. An export already Pending or Processing is not queued twice.
    /// </summary>
    public async Task<BiExportRequestResult> RequestAsync(Guid businessProcessId, Guid actorUserId, CancellationToken cancellationToken)
    {
        if (!await aiDbContext.BusinessProcesses.AnyAsync(process => process.Id == businessProcessId, cancellationToken))
            return new BiExportRequestResult(BiExportRequestOutcome.ProcessNotFound, BiExportView.NotGenerated);

        // A process with no sources is rejected, but the caller still receives its current view.
        if (!await sources.AnyAsync(businessProcessId, cancellationToken))
            return new BiExportRequestResult(BiExportRequestOutcome.NoSources, (await ViewAsync(businessProcessId, cancellationToken))!);

        var export = await aiDbContext.BiExports.FirstOrDefaultAsync(item => item.BusinessProcessId == businessProcessId, cancellationToken);
        if (export is null)
        {
            // Numbers continue from the highest stored number, so with a maximum of 7 the new row
            // gets 8. With no rows the max is null, becomes 0, and the first number is 1.
            var last = await aiDbContext.BiExports.MaxAsync(item => (long?)item.Number, cancellationToken) ?? 0;
            export = new BiExport { BusinessProcessId = businessProcessId, Number = last + 1 };
            aiDbContext.BiExports.Add(export);
        }
        else if (export.Status is BiExportStatus.Pending or BiExportStatus.Processing)
        {
            // Reports Accepted again, so the caller sees the same outcome as for a fresh request.
            return new BiExportRequestResult(BiExportRequestOutcome.Accepted, (await ViewAsync(businessProcessId, cancellationToken))!);
        }

        // Resetting every lifecycle field lets a Ready or Failed export be reused without stale
        // error or timing data.
        export.Status = BiExportStatus.Pending;
        export.ErrorCode = null;
        export.RequestedByUserId = actorUserId;
        export.QueuedAt = clock.UtcNow;
        export.StartedAt = null;
        export.CompletedAt = null;
        // The row is saved before enqueueing, so the job is scheduled with an Id that already has
        // a Pending row behind it.
        await aiDbContext.SaveChangesAsync(cancellationToken);
        scheduler.EnqueueGeneration(export.Id);

        return new BiExportRequestResult(BiExportRequestOutcome.Accepted, (await ViewAsync(businessProcessId, cancellationToken))!);
    }

    public async Task DeleteAsync(Guid businessProcessId, Guid actorUserId, CancellationToken cancellationToken)
    {
        // No tracking is needed here, because the row is removed by ExecuteDeleteAsync directly in
        // the database, without SaveChanges.
        var export = await aiDbContext.BiExports.AsNoTracking()
            .FirstOrDefaultAsync(item => item.BusinessProcessId == businessProcessId, cancellationToken);

        if (export is null)
        {
            // With nothing to delete, no tables are dropped and no audit or log entry is written.
            return;
        }

        await publisher.DropAsync(export.Number, cancellationToken);

        await aiDbContext.BiExports.Where(item => item.Id == export.Id)
            .ExecuteDeleteAsync(cancellationToken);

        // Tables for the export number are dropped both before and after the row is removed.
        await publisher.DropAsync(export.Number, cancellationToken);

        var processName = await ProcessNameAsync(aiDbContext, businessProcessId, cancellationToken);
        await audit.RecordAsync(
            BusinessAuditEvent.BiExportDeleted(businessProcessId, processName, export.Number, actorUserId),
            cancellationToken);

        logger.LogInformation("BiExport: выгрузка {Number} процесса {BusinessProcessId} удалена", export.Number, businessProcessId);
    }

    /// <summary>
    /// Pending and Processing exports are both treated as interrupted; returns how many were marked
    /// Failed.
    /// </summary>
    public async Task<int> MarkInterruptedAsync(CancellationToken cancellationToken)
    {
        var interrupted = await aiDbContext.BiExports
            .Where(export => export.Status == BiExportStatus.Pending || export.Status == BiExportStatus.Processing)
            .ToListAsync(cancellationToken);

        foreach (var export in interrupted)
        {
            // CompletedAt is set while StartedAt is left as stored, so the failure time is
            // recorded next to any start time.
            export.Status = BiExportStatus.Failed;
            export.ErrorCode = BiExportError.InterruptedByRestart;
            export.CompletedAt = clock.UtcNow;
        }

        await aiDbContext.SaveChangesAsync(cancellationToken);

        // SaveChanges runs even for an empty list, but a warning is logged only when something was
        // marked.
        if (interrupted.Count > 0)
        {
            logger.LogWarning("BiExport: {Count} выгрузок прерваны перезапуском сервера", interrupted.Count);
        }

        return interrupted.Count;
    }

    /// <summary>
    /// The context is passed in rather than taken from the instance, so callers holding another
    /// context can use it.
    /// </summary>
    internal static async Task<string> ProcessNameAsync(
        AiDbContext dbContext,
        Guid businessProcessId,
        CancellationToken cancellationToken)
    {
        var name = await dbContext.BusinessProcesses.AsNoTracking()
            .Where(process => process.Id == businessProcessId)
            .Select(process => process.Name)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing process falls back to its id as text, so audit events always carry a name.
        return name ?? businessProcessId.ToString();
    }

    private async Task<BiExportView?> ViewAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        var export = await aiDbContext.BiExports.AsNoTracking()
            .FirstOrDefaultAsync(item => item.BusinessProcessId == businessProcessId, cancellationToken);

        var fingerprint = await sources.FingerprintAsync(businessProcessId, cancellationToken);

        // The resolver derives the state from the row, which may be null, and from the current
        // source fingerprint.
        return BiExportView.From(export, BiExportStateResolver.Resolve(export, fingerprint));
    }
}
