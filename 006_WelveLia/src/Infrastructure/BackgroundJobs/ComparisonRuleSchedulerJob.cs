using WelveLia.AI.Services.Comparison.Monitoring;
using Hangfire;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Recurring-обёртка над <see cref="ComparisonRuleScheduler"/>: периодически выполняет тик планировщика правил.
/// DisableConcurrentExecution — защита от параллельных тиков.
/// </summary>
public sealed class ComparisonRuleSchedulerJob(ComparisonRuleScheduler scheduler) {
    /// <summary>
    /// If a tick still holds the lock, the next tick waits up to 600 s and then fails.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public Task RunAsync(CancellationToken cancellationToken) {
        return scheduler.TickAsync(cancellationToken);
    }
}
