/*
 * Holds the outcome of checking a BPMN flow's topology: lists of offending task and connection
 * ids, the count of task components, and whether start and end events exist. It also gives a
 * pass/fail verdict and a short text summary.
 */
namespace WelveLia.Infrastructure.Ai.Services.Verification;

public sealed record BpmnFlowTopologyResult
{
    public IReadOnlyList<string> MissingTaskIds { get; init; } = [];
    public IReadOnlyList<string> UnreachableTaskIds { get; init; } = [];
    public IReadOnlyList<string> DeadEndTaskIds { get; init; } = [];
    public IReadOnlyList<string> InvalidFlowConnectionIds { get; init; } = [];
    public int TaskComponentCount { get; init; }
    public bool HasStart { get; init; }
    public bool HasEnd { get; init; }
    public bool RequireTerminals { get; init; }

    /// <summary>
    /// Zero task components also passes. Start and end events only count when RequireTerminals is
    /// set; for example, HasStart true with HasEnd false fails only in that case.
    /// </summary>
    public bool IsValid =>
        MissingTaskIds.Count == 0
        && UnreachableTaskIds.Count == 0
        && DeadEndTaskIds.Count == 0
        && InvalidFlowConnectionIds.Count == 0
        && TaskComponentCount <= 1
        && (!RequireTerminals || (HasStart && HasEnd));

    /// <summary>
    /// Each id list is cut to its first 10 entries, so the summary stays short for large flows.
    /// </summary>
    public string Describe()
        => $"task components={TaskComponentCount}; missing tasks={string.Join(",", MissingTaskIds.Take(10))}; " +
           $"unreachable tasks={string.Join(",", UnreachableTaskIds.Take(10))}; dead ends={string.Join(",", DeadEndTaskIds.Take(10))}; " +
           $"invalid flow endpoints={string.Join(",", InvalidFlowConnectionIds.Take(10))}; start={HasStart}; end={HasEnd}";
}
