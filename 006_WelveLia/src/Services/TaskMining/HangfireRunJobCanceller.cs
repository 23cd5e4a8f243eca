/*
 * Cancels Hangfire jobs whose method name matches one of the three orchestration run methods. It
 * first searches processing and scheduled jobs, then enqueued jobs in each listed queue, and
 * reports whether anything was cancelled.
 */
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.Services.TaskMining;

public class HangfireRunJobCanceller : IRunJobCanceller
{
    /// <summary>
    /// Jobs are matched only by method name, so any job method with one of these names is
    /// cancelled, whatever type declares it.
    /// </summary>
    private static readonly HashSet<string> RunJobMethods =
        [nameof(ITaskMiningOrchestrationService.RunTrainNowAsync),
            nameof(ITaskMiningOrchestrationService.RunWithParamsAsync),
            nameof(ITaskMiningOrchestrationService.RunScheduledAsync)];

    private static readonly string[] Queues = ["default", "task-mining"];

    public bool CancelRunJobs()
    {
        var cancelled = 0;

        cancelled += HangfireJobHelper.CancelJobs(job => RunJobMethods.Contains(job.Value.Job.Method.Name),
            new JobSearchOptions
            {
                States = [JobState.Processing, JobState.Scheduled]
            }).CancelledCount;

        // Enqueued jobs are searched one queue at a time, so jobs enqueued in queues not listed
        // here are left alone.
        foreach (var queueName in Queues)
        {
            cancelled += HangfireJobHelper.CancelJobs(job => RunJobMethods.Contains(job.Value.Job.Method.Name),
                new JobSearchOptions
                {
                    States = [JobState.Enqueued],
                    QueueName = queueName
                }).CancelledCount;
        }


        // Returns true when at least one job was cancelled across all the searches.
        return cancelled > 0;
    }
}
