using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Atomically claims a queued ingestion job for a worker, so two concurrently
/// polling replicas can never process the same job.
/// </summary>
public sealed class IngestionJobClaimer(AiDbContext dbContext)
{
    /// <summary>
    /// Jobs from any other source are never claimed here, even while queued.
    /// </summary>
    static readonly IngestionSource[] UploadSources =
    [
        IngestionSource.ManualUpload,
        IngestionSource.ChatUpload,
    ];

    /// <summary>
    /// Finds the next queued upload job and claims it. Ordering is
    /// <c>CreatedAt</c> then <c>Id</c>: wall-clock ties fall back
    /// to id order, so the order is stable.
    /// </summary>
    public async Task<Guid?> TryClaimNextAsync(CancellationToken cancellationToken)
    {
        // The candidates are read without a lock, so another replica may claim some of them before
        // this one tries. Take(128) caps the batch: if every candidate is lost, this call returns
        // null even though later queued jobs may remain.
        var ready = await dbContext.IngestionJobs
            .Where(job => job.Status == IngestionStatus.Pending
                          && UploadSources.Contains(job.Source))
            .OrderBy(job => job.CreatedAt)
            .ThenBy(job => job.Id)
            .Select(job => job.Id)
            .Take(128)
            .ToListAsync(cancellationToken);

        // Losing a race only moves on to the next candidate in order.
        foreach (var id in ready)
        {
            if (await TryTransitionAsync(id, IngestionStatus.Pending, IngestionStatus.Processing, cancellationToken))
                return id;
        }

        return null;
    }

    /// <summary>
    /// Atomic <c>from → to</c> transition: <c>UPDATE … WHERE status = from</c>
    /// changes a row only when nobody beat this replica to it. Uses
    /// <c>ExecuteUpdate</c> on a relational store; other providers fall back
    /// to a tracked update.
    /// </summary>
    public async Task<bool> TryTransitionAsync(
        Guid jobId,
        IngestionStatus from,
        IngestionStatus to,
        CancellationToken cancellationToken)
    {
        if (dbContext.Database.IsRelational())
        {
            // StartedAt is stamped only when entering Processing; any other target keeps its
            // current value.
            var changed = await dbContext.IngestionJobs
                .Where(job => job.Id == jobId && job.Status == from)
                .ExecuteUpdateAsync(
                    setters => setters
                        .SetProperty(job => job.Status, to)
                        .SetProperty(
                            job => job.StartedAt,
                            job => to == IngestionStatus.Processing
                                ? (DateTime?)DateTime.UtcNow
                                : job.StartedAt),
                    cancellationToken);
            // Zero rows means the job is missing or its status is no longer from.
            return changed == 1;
        }

        var job = await dbContext.IngestionJobs.FindAsync([jobId], cancellationToken);
        // A missing row or a status other than from returns false without writing anything.
        if (job is null || job.Status != from)
            return false;

        job.Status = to;
        if (to == IngestionStatus.Processing)
            job.StartedAt = DateTime.UtcNow;

        await dbContext.SaveChangesAsync(cancellationToken);
        return true;
    }
}
