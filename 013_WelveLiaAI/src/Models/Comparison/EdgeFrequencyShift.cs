/*
 * Stores one canonical edge with its frequency in the baseline and the candidate.
 */
namespace WelveLia.AI.Models.Comparison;

public sealed record EdgeFrequencyShift(
    CanonicalEdge Edge,
    int BaselineFrequency,
    int CandidateFrequency);
