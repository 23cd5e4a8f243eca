/*
 * Hangfire queue names: the default queue plus separate task-mining and AI-processing queues.
 */
using Hangfire.Common;

namespace WelveLia.Infrastructure.BackgroundJobs;

public static class HangfireQueues
{
    public const string DEFAULT = "default";
    public const string TASK_MINING = "task-mining";
    public const string AI_PROCESSING = "ai-processing";
}
