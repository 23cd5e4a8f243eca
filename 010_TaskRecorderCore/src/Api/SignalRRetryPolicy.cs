/*
 * Reconnects the SignalR client immediately for the first two retries, then every three seconds,
 * and never gives up because it never returns null.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;

namespace TaskRecorder.Core.Api;

public class SignalRRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        if (retryContext.PreviousRetryCount < 2)
            return TimeSpan.FromSeconds(0);
        return TimeSpan.FromSeconds(3);
    }
}
