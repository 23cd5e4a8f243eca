/*
 * Immutable records describe how a candidate snapshot differs from a baseline snapshot, both as
 * lists of changes and as a graph of nodes and edges, each tagged with a status and frequencies.
 * Two static classes hold the allowed trigger and status strings, with sets for membership checks.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.AI.Models.Comparison;

public sealed record ComparisonDiff(
    Guid BaselineSnapshotId,
    Guid CandidateSnapshotId,
    IReadOnlyList<string> AddedActivities,
    IReadOnlyList<string> RemovedActivities,
    IReadOnlyList<ActivityFrequencyShift> FrequencyShifts,
    IReadOnlyList<CanonicalEdge> AddedEdges,
    IReadOnlyList<CanonicalEdge> RemovedEdges,
    IReadOnlyList<EdgeFrequencyShift> EdgeShifts);

public sealed record ComparisonGraphNode(
    string CanonicalName,
    ComparisonElementStatus Status,
    int BaselineFrequency,
    int CandidateFrequency,
    double DeltaPercent);

public sealed record ComparisonGraphEdge(
    string SourceCanonical,
    string TargetCanonical,
    ComparisonElementStatus Status,
    int BaselineFrequency,
    int CandidateFrequency);

public sealed record ComparisonGraphView(
    Guid BaselineSnapshotId,
    Guid CandidateSnapshotId,
    string Mode,
    IReadOnlyList<ComparisonGraphNode> Nodes,
    IReadOnlyList<ComparisonGraphEdge> Edges);

/// <summary>
/// Field and Operator are unchecked strings here, and Value is always numeric.
/// </summary>
public sealed record ComparisonRuleCondition(
    string Field,
    string Operator,
    double Value);

public static class ComparisonRuleTrigger
{
    public const string OnRun = "OnRun";
    public const string Scheduled = "Scheduled";

    /// <summary>
    /// The set uses the default case-sensitive string comparer, so "onrun" does not match OnRun.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        OnRun,
        Scheduled
    };
}

public static class ComparisonRuleStatus
{
    public const string Active = "Active";
    public const string Paused = "Paused";
    public const string Archived = "Archived";

    /// <summary>
    /// Lookups are case-sensitive, as with the trigger set.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        Active,
        Paused,
        Archived
    };
}
