/*
 * Bundles the scored cases with optional model drivers and validation quality metrics; Empty is
 * one shared instance with no cases, no drivers and no quality.
 */
namespace WelveLia.Mining.Models.Risk;

public sealed record CaseRiskResult(IReadOnlyList<CaseRisk> Cases)
{
    /// <summary>
    /// Recounted on every read, and only the exact lowercase string "high" is counted.
    /// </summary>
    public int HighRiskCount => Cases.Count(risk => risk.RiskLevel == "high");
    public IReadOnlyList<string> ModelDrivers { get; init; } = [];
    public ModelQuality? Quality { get; init; }
    public static CaseRiskResult Empty { get; } = new([]);
}

public sealed record ModelQuality(
    string RemainingModel,
    double RemainingMaeHours,
    double RemainingBaselineMaeHours,
    string BreachModel,
    double? BreachAuc,
    double? BreachBaselineAuc,
    int ValidationCases);
