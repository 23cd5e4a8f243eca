/*
 * Pairs an activity's canonical name with its baseline and candidate frequencies.
 */
namespace WelveLia.AI.Models.Comparison;

public sealed record ActivityFrequencyShift(
    string CanonicalName,
    int BaselineFrequency,
    int CandidateFrequency);
