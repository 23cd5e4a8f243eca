namespace WelveLia.Mining.Models;

/// <summary>
/// Conformance of a log against a discovered process graph.
/// <para>Holds the fitness score, the number of conforming traces out of the total, and the
/// deviations that were recorded.</para>
/// </summary>
public sealed record ConformanceResult(
    double FitnessScore,
    int ConformingTraces,
    int TotalTraces,
    IReadOnlyList<ConformanceDeviation> Deviations);

/// <summary>
/// DeviationType is plain text, not an enum, and either activity may be null, so callers must
/// handle both.
/// </summary>
public sealed record ConformanceDeviation(
    string CaseId,
    string DeviationType,
    string? ExpectedActivity,
    string? ActualActivity,
    int TracePosition);
