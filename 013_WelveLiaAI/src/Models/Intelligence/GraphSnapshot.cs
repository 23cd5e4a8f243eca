/*
 * Holds graph canvas settings as immutable init-only properties: string options start at fixed
 * defaults, coverage values at 100, and nullable fields stay null until set.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>Snapshot of the WelveLia graph canvas.</summary>
public sealed record GraphSnapshot
{
    public GraphAnalysisSelection? Analysis { get; init; }

    public string ColorBy { get; init; } = "none";

    public string DurationStat { get; init; } = "median";

    public string SlaStat { get; init; } = "avg";

    public string EdgeTimeStat { get; init; } = "mean";

    public string Layout { get; init; } = "dagre-tb";

    /// <summary>
    /// No range check is applied here, so any double is kept as given.
    /// </summary>
    public double NodeCoverage { get; init; } = 100;

    public double EdgeCoverage { get; init; } = 100;

    public bool ShowHotOnly { get; init; }

    public bool ShowLabels { get; init; }

    public string? Perspective { get; init; }

    /// <summary>
    /// The time bounds stay strings; nothing here parses them or checks their order.
    /// </summary>
    public string? TimeFrom { get; init; }

    public string? TimeTo { get; init; }

    public string PeriodScope { get; init; } = "contained";

    public string? CaseId { get; init; }

    /// <summary>
    /// The pair is ordered, so swapping the two activities gives an unequal selection.
    /// </summary>
    public GraphTransitionSelection? SelectedTransition { get; init; }
}

/// <summary>One directed adjacency selected in the graph.</summary>
public sealed record GraphTransitionSelection(string FromActivity, string ToActivity);

/// <summary>Graph attribute filter.</summary>
public sealed record GraphAttributeFilterPredicate(
    string Key,
    string Op,
    IReadOnlyList<string> Values,
    string? Scope);
