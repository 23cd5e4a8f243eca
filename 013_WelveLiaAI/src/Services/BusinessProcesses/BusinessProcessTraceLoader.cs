/*
 * Loads every completed ingestion job for a business process in creation order, turns each job's
 * events into traces, and merges them under one event cap. Jobs with a non-default source are read
 * from the OCEL event store when one is injected; other jobs are projected from stored ingestion
 * event rows.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed class BusinessProcessTraceLoader : IBusinessProcessTraceLoader
{
    /// <summary>
    /// Event cap passed to the merger; store reads request one event more than this.
    /// </summary>
    private const int MaxTotalEvents = 5_000_000;

    private readonly AiDbContext dbContext;
    private readonly IOcelEventStore? ocelStore;

    public BusinessProcessTraceLoader(AiDbContext dbContext, IOcelEventStore? ocelStore = null)
    {
        this.dbContext = dbContext;
        this.ocelStore = ocelStore;
    }

    public async Task<MergedTraces> LoadAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        var jobs = await dbContext.IngestionJobs.AsNoTracking()
            .Where(job => job.BusinessProcessId == businessProcessId && job.Status == IngestionJobStatus.Completed)
            .OrderBy(job => job.CreatedAt)
            .Select(job => new { job.Id, job.Source })
            .ToListAsync(cancellationToken);

        var traceSets = new List<IReadOnlyList<EventTrace>>(jobs.Count);
        foreach (var job in jobs)
        {
            // Default-source jobs, and every job when no store is registered, fall through to the
            // database path below.
            if (job.Source != default(IngestionSource) && ocelStore is not null)
            {
                traceSets.Add(await ocelStore.GetTracesByIngestionJobAsync(
                    businessProcessId,
                    job.Id,
                    MaxTotalEvents + 1,
                    cancellationToken));
                continue;
            }

            traceSets.Add(IngestionTraceFactory.BuildTraces(IngestionTraceFactory.ProjectRows(
                dbContext.IngestionEvents.Where(item => item.JobId == job.Id))));
        }

        // Trace sets reach the merger in job creation order.
        return EventTraceMerger.Merge(traceSets, MaxTotalEvents);
    }
}
