/*
 * Immutable records carry mining results: summary figures for an event log, and a people graph
 * whose nodes, edges and SodViolation entries refer to performers by string key rather than by
 * object reference.
 */
using System.Collections.Generic;

namespace WelveLia.Mining.Models;

public sealed record LogStatistics(
    int TotalTraces,
    int UniqueActivities,
    int VariantsCount,
    double NoiseEstimate,
    double AvgTraceLength);

public sealed record PeopleNode(
    string PerformerKey,
    int EventCount,
    int CaseCount);

public sealed record HandoverEdge(
    string FromPerformerKey,
    string ToPerformerKey,
    int Count);

public sealed record CollaborationEdge(
    string PerformerKeyA,
    string PerformerKeyB,
    int SharedCaseCount);

public sealed record SodViolation(
    string CaseId,
    string PerformerKey,
    string ActivityA,
    string ActivityB);

/// <summary>
/// The record does not check that edge or violation keys match any node's PerformerKey.
/// </summary>
public sealed record PeopleGraph(
    IReadOnlyList<PeopleNode> Nodes,
    IReadOnlyList<HandoverEdge> HandoverEdges,
    IReadOnlyList<CollaborationEdge> CollaborationEdges,
    IReadOnlyList<SodViolation> SodViolations);
