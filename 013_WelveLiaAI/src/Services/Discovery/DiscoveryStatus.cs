namespace WelveLia.AI.Services.Discovery;

/// <summary>Status of a discovery context. Stored as an integer in the
/// <c>DiscoveryRun.Status</c> column (EF-configured), matching this enum's underlying values.</summary>
public enum DiscoveryStatus
{
    /// <summary>
    /// Stored as integers, so never renumber or reorder members. New states get new numbers.
    /// </summary>
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4,
}
