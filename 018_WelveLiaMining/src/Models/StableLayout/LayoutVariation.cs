/*
 * Immutable pair of an activity sequence and its case count.
 */
namespace WelveLia.Mining.Models.StableLayout;

public sealed record LayoutVariation(IReadOnlyList<string> Activities, int CaseCount);
