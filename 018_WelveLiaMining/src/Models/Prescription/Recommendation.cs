/*
 * Immutable records for suggested process changes aimed at an activity, each with an expected
 * benefit in hours, the affected cases and the supporting evidence items.
 */
using WelveLia.Mining.Models.Risk;

namespace WelveLia.Mining.Models.Prescription;

public sealed record Recommendation(
    string Key,
    string Type,
    string TargetActivity,
    string Title,
    string Rationale,
    double ExpectedBenefitHours,
    IReadOnlyList<string> AffectedCases,
    IReadOnlyList<ValueEvidenceItem> Evidence);

public sealed record RecommendationResult(IReadOnlyList<Recommendation> Recommendations)
{
    /// <summary>
    /// Shared instance with no recommendations.
    /// </summary>
    public static RecommendationResult Empty { get; } = new(Array.Empty<Recommendation>());
}
