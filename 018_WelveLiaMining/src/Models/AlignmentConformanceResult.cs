/*
 * Immutable record holding a fitness score, conforming and total trace counts, deviations and
 * per-trace alignments.
 */
namespace WelveLia.Mining.Models;

public sealed record AlignmentConformanceResult(
    double FitnessScore, int ConformingTraces, int TotalTraces,
    IReadOnlyList<ConformanceDeviation> Deviations,
    IReadOnlyList<TraceAlignment> Alignments);
