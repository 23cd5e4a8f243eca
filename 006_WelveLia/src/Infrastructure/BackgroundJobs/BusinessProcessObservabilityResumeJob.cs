using WelveLia.AI.Services.BusinessProcesses;
using Hangfire;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Recurring-обертка без состояния: позволяет Hangfire создавать scope с DbContext на каждом циклическом запуске.
/// </summary>
public sealed class BusinessProcessObservabilityResumeJob(BusinessProcessObservabilityService service) {
    /// <summary>
    /// Overlapping runs wait up to 300 s for the distributed lock, then fail.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    public Task RunAsync(CancellationToken cancellationToken) {
        // The due time comes from the system clock when the run starts.
        return service.ResumeDueAsync(DateTime.UtcNow, cancellationToken);
    }
}
