using Hangfire.Common;
using Hangfire.Server;
using Hangfire.Storage;

namespace WelveLia.HangfireAddons;

/// <summary>
/// Runs one job method at a time: a run that cannot take the method's distributed lock within
/// the given seconds is cancelled rather than run alongside.
/// </summary>
public class SkipConcurrentExecutionAttribute(int timeoutInSeconds) : JobFilterAttribute, IServerFilter
{
    private const string LockKey = "SkipConcurrentExecutionLock";

    public void OnPerforming(PerformingContext context)
    {
        var job = context.BackgroundJob.Job;
        try
        {
            context.Items[LockKey] = context.Connection.AcquireDistributedLock(
                $"{job.Type.FullName}.{job.Method.Name}", TimeSpan.FromSeconds(timeoutInSeconds));
        }
        catch (DistributedLockTimeoutException)
        {
            context.Canceled = true;
        }
    }

    public void OnPerformed(PerformedContext context)
    {
        if (context.Items.TryGetValue(LockKey, out var held))
            (held as IDisposable)?.Dispose();
    }
}
