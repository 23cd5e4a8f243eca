using WelveLia.Services.Core.License.PM;
using Hangfire;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Recurring-обертка логирования переходов лицензии проектов Process Mining.
/// </summary>
public sealed class ProcessMiningLicenseTransitionsJob(BusinessProcessLicenseAvailability licenseAvailability) {
    /// <summary>
    /// Идентификатор recurring-регистрации Hangfire.
    /// </summary>
    public const string RecurringJobId = "ProcessMiningLicenseTransitions.Log";

    /// <summary>
    /// Логирует переходы лицензии проектов.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    public Task RunAsync(CancellationToken cancellationToken) {
        // A second run waits up to 300 s for the lock held by the first and then fails, so two
        // runs never execute at the same time.
        return licenseAvailability.LogLicenseTransitionsAsync(cancellationToken);
    }
}
