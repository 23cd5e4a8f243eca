/*
 * Immutable per-case risk snapshot that carries elapsed hours, P50 and P90 time predictions, a
 * risk score and level, breach data and evidence.
 */
using WelveLia.Mining.Models.Prescription;

namespace WelveLia.Mining.Models.Risk;

public sealed record CaseRisk(
    string CaseId,
    string CurrentActivity,
    double ElapsedHours,
    double PredictedRemainingHoursP50,
    double PredictedRemainingHoursP90,
    double PredictedTotalHoursP50,
    double RiskScore,
    string RiskLevel,
    double? SlaBreachProbability,
    bool AlreadyBreached,
    IReadOnlyList<ValueEvidenceItem> Evidence)
{
    /// <summary>
    /// Defaults to an empty list when no initializer sets it.
    /// </summary>
    public IReadOnlyList<string> RiskFactors { get; init; } = Array.Empty<string>();
}
