namespace WelveLia.AI.Services.BusinessProcesses;

/// <summary>A request-scoped availability map for active owner ids and blockers.</summary>
public sealed record BusinessProcessAvailabilitySnapshot(
    IReadOnlySet<Guid> ActiveIds,
    IReadOnlySet<Guid> BlockedIds,
    bool IsAvailable = true)
{
    /// <summary>An unavailable snapshot with empty id sets.</summary>
    public static BusinessProcessAvailabilitySnapshot Unavailable { get; } = new(
        new HashSet<Guid>(),
        new HashSet<Guid>(),
        false);
}
