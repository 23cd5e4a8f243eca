/*
 * Declares one calendar sync job, routed to Hangfire's task-mining queue.
 */
using Hangfire;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ISyncCalendarService
{
    [Queue("task-mining")]
    Task SyncCalendar();
}
