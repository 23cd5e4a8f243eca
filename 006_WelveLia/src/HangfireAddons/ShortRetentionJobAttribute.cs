/*
 * Hangfire job filter that, when a job reaches the Succeeded state, sets that job's expiration to
 * a configured number of minutes, five by default.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace WelveLia.HangfireAddons;

public class ShortRetentionJobAttribute : JobFilterAttribute, IApplyStateFilter
{
    private readonly int _timeoutInMinutes;

    public ShortRetentionJobAttribute(int timeoutInMinutes = 5)
    {
        _timeoutInMinutes = timeoutInMinutes;
    }

    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
        // Other states are left untouched, and unapplying a state does nothing.
        if (context.NewState is SucceededState)
        {
            context.JobExpirationTimeout = TimeSpan.FromMinutes(_timeoutInMinutes);
        }
    }

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }
}
