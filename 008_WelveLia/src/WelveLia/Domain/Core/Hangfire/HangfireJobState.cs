namespace WelveLia.Domain.Core.Hangfire;

/// <summary>
/// Job's status.
/// According to https://docs.hangfire.io/en/latest/extensibility/using-configuration.html
/// </summary>
public enum HangfireJobState
{
    /// <summary>
    /// Enqueued is pinned at 1, so Awaiting comes out as 7.
    /// </summary>
    Enqueued = 1,
    Scheduled,
    Processing,
    Succeeded,
    Failed,
    Deleted,
    Awaiting
}
