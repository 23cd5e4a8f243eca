/*
 * Classifies a process's data state from its ingestion jobs and discovery runs. Loading wins over
 * LoadFailed, then Empty, then Ready. Each state reports the newest active job if one exists. It
 * also reports the newest failed job, but only when that failure is newer than the last completed
 * load, so an old failure does not keep showing after a later success. Timestamps use CompletedAt,
 * falling back to CreatedAt.
 */
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed record BusinessProcessDataStateResult(
    BusinessProcessDataState State,
    IngestionJob? ActiveIngestion,
    IngestionJob? LastFailedIngestion);

public static class BusinessProcessDataStateResolver
{
    private const string DiscoveryStatusRunning = "Running";

    public static BusinessProcessDataStateResult Resolve(
        IReadOnlyList<IngestionJob> jobs,
        IReadOnlyList<DiscoveryPipelineRun> runs,
        DateTime nowUtc)
    {
        var active = jobs
            .Where(job => IsActive(job, runs, nowUtc))
            .OrderByDescending(job => job.CreatedAt)
            .FirstOrDefault();
        // && binds tighter than ||: a job counts if it is Completed at stage Done, or if it is an
        // operator push that is Completed or Materializing.
        var completedLoad = jobs
            .Where(job => job.Status == IngestionStatus.Completed
                && job.Stage == IngestionStage.Done
                || (job.Status is IngestionStatus.Completed or IngestionStatus.Materializing)
                    && job.Source == IngestionSource.OperatorPush)
            .OrderByDescending(job => job.CompletedAt ?? job.CreatedAt)
            .FirstOrDefault();
        var failed = jobs
            .Where(job => job.Status == IngestionStatus.Failed)
            .OrderByDescending(job => job.CompletedAt ?? job.CreatedAt)
            .FirstOrDefault();
        var latestFailedIsNewer = failed is not null
            && (completedLoad is null
                || (failed.CompletedAt ?? failed.CreatedAt) > (completedLoad.CompletedAt ?? completedLoad.CreatedAt));

        if (active is not null)
        {
            return new BusinessProcessDataStateResult(
                BusinessProcessDataState.Loading,
                active,
                latestFailedIsNewer ? failed : null);
        }

        // Reached only with no active job; a failure with no successful load ever means the load
        // failed outright.
        if (completedLoad is null && failed is not null)
        {
            return new BusinessProcessDataStateResult(BusinessProcessDataState.LoadFailed, null, failed);
        }

        // Failed jobs were handled above, so Empty means no completed load, no failure and no
        // discovery runs. Existing runs alone still yield Ready.
        if (completedLoad is null && runs.Count == 0)
        {
            return new BusinessProcessDataStateResult(BusinessProcessDataState.Empty, null, null);
        }

        return new BusinessProcessDataStateResult(
            BusinessProcessDataState.Ready,
            null,
            latestFailedIsNewer ? failed : null);
    }

    /// <summary>
    /// Decides whether a job still counts as in progress; Completed and Failed jobs never do.
    /// </summary>
    private static bool IsActive(IngestionJob job, IReadOnlyList<DiscoveryPipelineRun> runs, DateTime nowUtc)
    {
        if (job.Status is IngestionStatus.Completed or IngestionStatus.Failed)
        {
            return false;
        }

        if (job.Status == IngestionStatus.Materializing)
        {
            // A linked discovery context keeps the job active only while that exact run is
            // Running; if the id matches no run, the job is inactive.
            if (job.DiscoveryContextId is { } contextId)
            {
                return runs.FirstOrDefault(item => item.Id == contextId) is
                {
                    Status: DiscoveryStatusRunning
                };
            }

            // Without a link, only runs started at or after the job's completion are considered,
            // or all runs if it has not completed. The job stays active until such a run exists
            // and has left Running.
            var latestRun = runs
                .Where(item => job.CompletedAt is null || item.StartedAt >= job.CompletedAt)
                .OrderByDescending(item => item.StartedAt)
                .FirstOrDefault();

            return latestRun is null || latestRun.Status == DiscoveryStatusRunning;
        }

        // Operator pushes are active while Pending or Receiving and not yet expired. Other sources
        // are active while their stage is ordered before Materializing.
        return job.Source == IngestionSource.OperatorPush
            ? job.Status is IngestionStatus.Pending or IngestionStatus.Receiving
                && job.ExpiresAt > nowUtc
            : job.Stage < IngestionStage.Materializing;
    }
}
