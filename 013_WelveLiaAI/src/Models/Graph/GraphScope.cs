using WelveLia.Mining.Models;

namespace WelveLia.AI.Models.Graph;

/// <summary>
/// What a computed graph or metric covers: the object type and window, how many events and cases
/// were loaded and kept, whether the load hit its cap, and which engine computed it when.
/// </summary>
public readonly record struct GraphScope
{
    public string ObjectType { get; init; }
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
    public PeriodScopeMode Mode { get; init; }
    public long LoadedEventCount { get; init; }
    public int LoadedCaseCount { get; init; }
    public long EventCount { get; init; }
    public int CaseCount { get; init; }
    public bool Complete { get; init; }
    public int? TruncatedAt { get; init; }
    public string Engine { get; init; }
    public DateTime ComputedAtUtc { get; init; }
    public long DurationMs { get; init; }
}
