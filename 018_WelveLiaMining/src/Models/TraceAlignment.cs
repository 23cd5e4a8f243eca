/*
 * Immutable record of one case's alignment: its moves, fitness, cost, fired transitions and a
 * search-bound flag.
 */
namespace WelveLia.Mining.Models;

public sealed record TraceAlignment(
    string CaseId, IReadOnlyList<AlignmentMove> Moves,
    double Fitness, int Cost, IReadOnlyList<string> FiredTransitionIds,
    bool SearchBoundHit = false);
