/*
 * Debounces the SyncCalendar background job. If a job already exists it is rescheduled to run
 * after the delay; otherwise a new one is scheduled on the task-mining queue, so a burst of edits
 * leads to a single sync.
 */
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Services.TaskMining.Interfaces;
using Hangfire;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    private void ScheduleSyncCalendar(TimeSpan delay)
    {
        // Jobs are matched by method name only, and the first match is the one rescheduled.
        var existJob = HangfireJobHelper
            .FindJobs(x => x.Value.Job.Method.Name == nameof(ISyncCalendarService.SyncCalendar))
            .FirstOrDefault();

        if (existJob != null)
        {
            BackgroundJob.Reschedule(existJob, delay);
        }
        else
        {
            BackgroundJob.Schedule<ISyncCalendarService>(
                "task-mining",
                x => x.SyncCalendar(),
                delay);
        }
    }
}
