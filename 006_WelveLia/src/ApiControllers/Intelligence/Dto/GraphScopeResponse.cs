using WelveLia.AI.Models.Graph;
using WelveLia.Mining.Models;

using System.Text.Json;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Telemetry for the scope a graph was computed under, returned alongside a mapa. Carries the
/// honest event/case counts, the completeness flag, and — for the agentic snapshot graph — the
/// data span it was taken from, stamped into the snapshot at harvest. Honest telemetry rather
/// than a truncation trace: an interactive mapa is a full build and no longer carries a tripped
/// sample cap.
/// </summary>
/// <param name="ObjectType">Object type the graph was computed against.</param>
/// <param name="FromUtc">Window start, inclusive; null = everything up to <paramref name="ToUtc"/>.</param>
/// <param name="ToUtc">Window end, exclusive; null = everything from <paramref name="FromUtc"/> onward.</param>
/// <param name="Mode">How case membership was resolved: <c>spanning</c>, <c>start</c>, <c>end</c>, <c>contained</c>.</param>
/// <param name="LoadedEventCount">Events loaded before the window filter.</param>
/// <param name="LoadedCaseCount">Cases loaded before the window filter.</param>
/// <param name="EventCount">Events that contributed to the graph.</param>
/// <param name="CaseCount">Cases that contributed to the graph.</param>
/// <param name="Complete">True when the whole scope was analyzed (the interactive mapa is a full build).</param>
/// <param name="TruncatedAt">Retained for the wire contract; an interactive build is never sampled, so always null.</param>
/// <param name="Engine">Provenance label for the build: <see cref="SnapshotEngine"/> for the agentic graph, a mining recipe name otherwise.</param>
/// <param name="ComputedAtUtc">When the graph was computed (or restored).</param>
/// <param name="DurationMs">Wall-clock milliseconds spent computing.</param>
public sealed record GraphScopeResponse(
    string ObjectType,
    DateTime? FromUtc,
    DateTime? ToUtc,
    string Mode,
    long LoadedEventCount,
    int LoadedCaseCount,
    long EventCount,
    int CaseCount,
    bool Complete,
    int? TruncatedAt,
    string Engine,
    DateTime ComputedAtUtc,
    long DurationMs)
{
    /// <summary>Engine label stamped onto the agentic snapshot graph and its scope.</summary>
    public const string SnapshotEngine = "snapshot";

    /// <summary>
    /// Every field is copied as is, except the mode, which goes through the same camel-case naming
    /// as the snapshot path.
    /// </summary>
    public static GraphScopeResponse From(GraphScope scope) =>
        new(scope.ObjectType, scope.FromUtc, scope.ToUtc, ModeName(scope.Mode),
            scope.LoadedEventCount, scope.LoadedCaseCount, scope.EventCount, scope.CaseCount,
            scope.Complete, scope.TruncatedAt, scope.Engine, scope.ComputedAtUtc, scope.DurationMs);

    /// <summary>
    /// Counts for the agentic snapshot graph, read off the harvested directly-follows graph
    /// itself: the edges leaving the START node carry one entry per case, and every node's
    /// frequency is one occurrence of the activity. The graph is reported as complete and
    /// unsampled. Event counts exclude the synthetic START/END pseudo-nodes.
    /// </summary>
    public static GraphScopeResponse FromSnapshot(
        DirectlyFollowsGraph dfg,
        string objectType,
        DateTime? dataSpanStartUtc,
        DateTime? dataSpanEndUtc,
        DateTime computedAtUtc)
    {
        // Start nodes are matched to edge sources by activity name with ordinal, case-sensitive
        // comparison. With no START node the case count is zero.
        HashSet<string> startNodes = dfg.Nodes
            .Where(node => node.IsStart)
            .Select(node => node.ActivityName)
            .ToHashSet(StringComparer.Ordinal);

        // Cases = total frequency of the edges leaving a START node; every case enters once.
        int caseCount = dfg.Edges
            .Where(edge => startNodes.Contains(edge.Source))
            .Sum(edge => edge.Frequency);

        // Each frequency is widened to long before summing, so the event total can exceed the int
        // range.
        long eventCount = dfg.Nodes
            .Where(node => !node.IsStart && !node.IsEnd)
            .Sum(node => (long)node.Frequency);

        // No window filter is applied to a snapshot, so the loaded counts equal the contributing
        // counts. The window carries the data span instead. Duration is zero because no build runs
        // here.
        return new GraphScopeResponse(
            objectType,
            dataSpanStartUtc,
            dataSpanEndUtc,
            Mode: ModeName(PeriodScopeMode.Spanning),
            LoadedEventCount: eventCount,
            LoadedCaseCount: caseCount,
            EventCount: eventCount,
            CaseCount: caseCount,
            Complete: true,
            TruncatedAt: null,
            Engine: SnapshotEngine,
            ComputedAtUtc: computedAtUtc,
            DurationMs: 0);
    }

    /// <summary>
    /// The enum member name becomes the wire value in camel case, so Spanning is sent as
    /// "spanning". Renaming a PeriodScopeMode member changes what clients receive.
    /// </summary>
    private static string ModeName(PeriodScopeMode mode)
        => JsonNamingPolicy.CamelCase.ConvertName(mode.ToString());
}
