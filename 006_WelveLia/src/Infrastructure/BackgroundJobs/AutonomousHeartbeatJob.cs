using WelveLia.AI.Services.Discovery;
using Hangfire;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Recurring-обертка без состояния для AutonomousHeartbeatService: scope с DbContext на каждый запуск.
/// </summary>
public sealed class AutonomousHeartbeatJob(AutonomousHeartbeatService service)
{
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    public Task RunAsync(CancellationToken cancellationToken) => service.TickAsync(cancellationToken);
}
