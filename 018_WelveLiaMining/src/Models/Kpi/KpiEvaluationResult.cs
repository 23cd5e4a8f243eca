/*
 * Holds KPI outcomes and counts those whose Status is exactly "violated" (case-sensitive).
 */
namespace WelveLia.Mining.Models.Kpi;

public sealed record KpiEvaluationResult(IReadOnlyList<KpiOutcome> Outcomes)
{
    public int ViolatedCount => Outcomes.Count(outcome => outcome.Status == "violated");

    public static KpiEvaluationResult Empty { get; } = new(Array.Empty<KpiOutcome>());
}
