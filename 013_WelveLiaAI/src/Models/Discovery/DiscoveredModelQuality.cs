/*
 * Immutable quality record for one discovery run: fitness and precision scores, evaluation counts,
 * limitations and unstructured regions.
 */
using WelveLia.Mining.Algorithms;

namespace WelveLia.AI.Models.Discovery;

public sealed record DiscoveredModelQuality(
    Guid RunId,
    double? Fitness,
    string FitnessMethod,
    double? Precision,
    string PrecisionMethod,
    string Status,
    int TotalCases,
    int SelectedVariants,
    int EvaluatedVariants,
    int EvaluatedCases,
    int CappedVariants,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<UnstructuredRegion> UnstructuredRegions,
    DateTime ComputedAtUtc)
{
    /// <summary>
    /// Returns 0 when TotalCases is zero or negative; for example, 30 evaluated of 120 total gives
    /// 0.25.
    /// </summary>
    public double CaseCoverage =>
        TotalCases <= 0 ? 0d : (double)EvaluatedCases / TotalCases;
}
