/*
 * Marks up a project's universal recorder logs as Hangfire background jobs on the "task-mining"
 * queue. MarkupUniversalLogs picks the logs that still need work, sets each to Pending and
 * enqueues one MarkupUniversalLog job per log. Each job loads the source record through the
 * GrayLog repository, runs the algorithm the factory selects, stores the processes found and
 * records the outcome as the log's status. After a job finishes, UpdateProjectIfNecessary checks
 * whether any log in the project is still Pending or InProgress. When none are, it computes the
 * project's PsuFact if no log Failed and sends the completion event through SignalR.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.TaskMining.Markup;

namespace WelveLia.Services.TaskMining;

[Queue("task-mining")]
public class MarkupService(
    PSDatabaseContext db,
    IGrayLogRepository grayLogRepository,
    ILogMarkupAlgorithmFactory markupAlgorithmFactory,
    SignalRService signalRService,
    ILogger<MarkupService> logger)
    : IMarkupService
{
    [Queue("task-mining")]
    public async Task MarkupUniversalLogs(Guid projectId, CancellationToken ct)
    {
        // The logs are loaded together with the project, so the status filter below runs in memory
        // on this snapshot.
        var project = await db.TaskRecorderProjects
            .Include(r => r.UniversalRecorderLogs)
            .FirstOrDefaultAsync(r => r.Id == projectId, ct);
        if (project is null)
        {
            logger.LogError("Project with Id {projectId} not found.", projectId);
            return;
        }

        var unmarkedUniversalLogs = project.UniversalRecorderLogs
            .Where(l => LogShouldBeMarkedUp(l.Status))
            .ToList();

        foreach (var log in unmarkedUniversalLogs)
        {
            // Marking the log Pending before it is queued makes the completion check wait for this
            // job. A later run queues a log still Pending again; the job's status check skips it
            // once it is in progress or marked up.
            await ChangeLogMarkupStatus(log, LogMarkupStatus.Pending);
            BackgroundJob.Enqueue<IMarkupService>(
                "task-mining",
                x => x.MarkupUniversalLog(log.Id, CancellationToken.None));
        }

        // With nothing to queue, no job will ever run the completion check, so the completion
        // event is sent here instead.
        if (unmarkedUniversalLogs.Count == 0)
        {
            await signalRService.ProjectUniversalLogsMarkupCompleteEvent(projectId, ct);
            await db.SaveChangesAsync(ct);
        }
    }

    [Queue("task-mining")]
    [AutomaticRetry(Attempts = 5)]
    public async Task MarkupUniversalLog(Guid universalLogId, CancellationToken ct)
    {
        UniversalRecorderLog? universalLog = null;

        try
        {
            universalLog = await db.UniversalRecorderLogs
                .FirstOrDefaultAsync(l => l.Id == universalLogId, ct);
            if (universalLog is null)
            {
                logger.LogError("UniversalLog with Id {logId} not found.", universalLogId);
                return;
            }

            // An InProgress or Completed log is left alone, so a duplicate job for the same log
            // does no work. Pending, Failed and Cancelled logs go on to markup.
            switch (universalLog.Status)
            {
                case LogMarkupStatus.InProgress:
                    logger.LogError("UniversalLog with Id {logId} already in progress.", universalLogId);
                    return;
                case LogMarkupStatus.Completed:
                    logger.LogError("UniversalLog with Id {logId} already marked up.", universalLogId);
                    return;
                case LogMarkupStatus.Pending:
                case LogMarkupStatus.Failed:
                case LogMarkupStatus.Cancelled:
                default:
                    break;
            }

            await ChangeLogMarkupStatus(universalLog, LogMarkupStatus.InProgress);

            // When the source record is missing, the log is set to Failed and the job returns
            // without throwing, so Hangfire does not retry it. The project completion check still
            // runs.
            var sourceLog = await grayLogRepository.GetLogById(universalLog.SourceRecordId, ct);
            if (sourceLog is null)
            {
                logger.LogError("Source log with id {sourceLogId} for UniversalLog id {logId} not found.",
                    universalLog.SourceRecordId, universalLogId);
                await ChangeLogMarkupStatus(universalLog, LogMarkupStatus.Failed);
                var ownerProjectId = universalLog.ProjectId;
                if (ownerProjectId != null)
                {
                    var ownerProject = await db.TaskRecorderProjects
                        .FirstOrDefaultAsync(x => x.Id == ownerProjectId, ct);
                    if (ownerProject != null)
                        await UpdateProjectIfNecessary(ownerProject, ownerProjectId.Value);
                }
                return;
            }

            // The source record handed to the algorithm carries the universal log's Id instead of
            // its own.
            sourceLog.Id = universalLogId;

            var project = await db.TaskRecorderProjects
                .Include(x => x.SearchSettings)
                .ThenInclude(s => s.EventMask)
                .FirstOrDefaultAsync(x => universalLog != null && x.Id == universalLog.ProjectId, ct);

            // The project may be null here if the log has no ProjectId. The factory receives it as
            // loaded.
            var algorithm = await markupAlgorithmFactory.GetAlgorithm(project, sourceLog);

            algorithm.PrepareLogForMarkup();
            var markupOperation = algorithm.MarkupLog();
            // Success stores the processes and then sets Completed. Exception sets Failed, runs
            // the completion check and rethrows, so Hangfire retries up to five times; a Failed
            // log is not skipped by the status check. Aborted sets Cancelled, which a later
            // project run queues again. Any other status throws into the catch below.
            switch (markupOperation.Status)
            {
                case WelveLia.Shared.Operations.StatusOperation.Success:
                    await SaveMarkupLogResult(universalLog, markupOperation.Result);
                    await ChangeLogMarkupStatus(universalLog, LogMarkupStatus.Completed);
                    await db.SaveChangesAsync(ct);
                    break;
                case WelveLia.Shared.Operations.StatusOperation.Exception:
                    logger.LogError(markupOperation.Exception,
                        "Error while markup universal log id {logId} for project id {projectId}. Retrying...",
                        universalLogId, project?.Id);
                    await ChangeLogMarkupStatus(universalLog, LogMarkupStatus.Failed);
                    if (universalLog.ProjectId != null)
                        await UpdateProjectIfNecessary(project!, universalLog.ProjectId.Value);
                    throw markupOperation.Exception;
                case WelveLia.Shared.Operations.StatusOperation.Aborted:
                    logger.LogError("Markup universal log id {logId} for project id {projectId} was cancelled.",
                        universalLogId, project?.Id);
                    await ChangeLogMarkupStatus(universalLog, LogMarkupStatus.Cancelled);
                    break;
                case WelveLia.Shared.Operations.StatusOperation.NotModify:
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // This runs after Success or Aborted, so the last job to finish in a project triggers
            // the completion check.
            if (universalLog.ProjectId != null)
                await UpdateProjectIfNecessary(project!, universalLog.ProjectId.Value);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while trying markup log id {logId}", universalLogId);

            // The status save sits in its own try so a second failure is only logged and the
            // original exception is still rethrown to Hangfire.
            if (universalLog is not null && universalLog.Status != LogMarkupStatus.Failed)
            {
                try
                {
                    await ChangeLogMarkupStatus(universalLog, LogMarkupStatus.Failed);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to update log status log id {logId}", universalLogId);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// SaveChangesAsync runs even when the status is unchanged and saves every pending change on
    /// the context. The SignalR event is sent only on a real change; a log without a project
    /// reports Guid.Empty as its project.
    /// </summary>
    private async Task ChangeLogMarkupStatus(UniversalRecorderLog universalLog, LogMarkupStatus status)
    {
        var statusChanged = universalLog.Status != status;
        universalLog.Status = status;
        await db.SaveChangesAsync();
        if (statusChanged)
            await signalRService.UniversalLogStatusUpdateEvent(
                universalLog.ProjectId ?? Guid.Empty,
                (universalLog.Id, status));
    }

    private async Task SaveMarkupLogResult(UniversalRecorderLog universalLog, MarkupLogResult markupResult)
    {
        // An empty result adds no processes and leaves ProcessesFoundCount as it was. The caller
        // still marks the log Completed.
        if (markupResult.FoundedProcesses.Count != 0)
        {
            universalLog.ProcessesFoundCount = markupResult.FoundedProcesses.Count;
            db.UniversalRecorderProcesses.AddRange(markupResult.FoundedProcesses);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Failed logs are not queued again by a project run. Only Hangfire retries run them again.
    /// Pending is a loaded log awaiting its markup. An undefined status throws.
    /// </summary>
    private static bool LogShouldBeMarkedUp(LogMarkupStatus status)
    {
        return status switch
        {
            LogMarkupStatus.New => true,
            LogMarkupStatus.Failed => false,
            LogMarkupStatus.Cancelled => true,
            LogMarkupStatus.Pending => true,
            LogMarkupStatus.InProgress => false,
            LogMarkupStatus.Completed => false,
            LogMarkupStatus.Skipped => false,
            _ => throw new ArgumentOutOfRangeException(nameof(status))
        };
    }

    /// <summary>
    /// Nothing happens while any log in the project is Pending or InProgress. Once none are, the
    /// completion event is sent. PsuFact is computed first, but only if no log is Failed.
    /// </summary>
    private async Task UpdateProjectIfNecessary(TaskRecorderProject project, Guid projectId)
    {
        var therAreInProgressOrPending = await db.UniversalRecorderLogs
            .Where(x => x.ProjectId == projectId)
            .Where(x => x.Status == LogMarkupStatus.Pending || x.Status == LogMarkupStatus.InProgress)
            .AnyAsync();

        if (!therAreInProgressOrPending)
        {
            var therAreFailed = await db.UniversalRecorderLogs
                .Where(x => x.ProjectId == projectId)
                .Where(x => x.Status == LogMarkupStatus.Failed)
                .AnyAsync();

            if (!therAreFailed)
                await CalculateAndSavePsuFactForProjectAsync(project, projectId);

            await signalRService.ProjectUniversalLogsMarkupCompleteEvent(projectId);
        }
    }

    private async Task CalculateAndSavePsuFactForProjectAsync(TaskRecorderProject project, Guid projectId)
    {
        var actualWorkDuration = await db.UniversalRecorderProcesses
            .Where(p => p.TaskRecorderProjectId == projectId)
            .SumAsync(p => p.DurationInSeconds);

        // Grouping on a constant puts every log of the project into one group, so the earliest and
        // latest CreatedAt come from a single query.
        var minMaxDateAppLogs = await db.UniversalRecorderLogs
            .Where(log => log.ProjectId == projectId)
            .GroupBy(log => 1)
            .Select(g => new
            {
                MinDate = g.Min(l => l.CreatedAt),
                MaxDate = g.Max(l => l.CreatedAt)
            })
            .FirstOrDefaultAsync();

        // If all logs share one CreatedAt, the span is 0 and no ratio is computed or saved.
        var totalDays = (minMaxDateAppLogs!.MaxDate - minMaxDateAppLogs.MinDate).TotalDays;
        // Each day in the span counts as eight hours, in seconds. For example, a span of 2 days
        // gives 2 × 8 × 3600 = 57600.
        var totalWorkTime = totalDays * 8 * 3600;
        if (totalWorkTime <= 0)
            return;

        // For example, 17280 seconds of process time over that 57600 gives 17280 / (0.6 × 57600) =
        // 0.5. The ratio is rounded to five decimals before it is stored as a float.
        var psuFact = actualWorkDuration / (0.6 * totalWorkTime);
        project.PsuFact = Convert.ToSingle(Math.Round(psuFact, 5));
        await db.SaveChangesAsync();
    }
}
