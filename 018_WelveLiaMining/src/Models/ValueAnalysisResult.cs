/*
 * Immutable records carry the result of a value analysis: findings with their evidence and
 * affected cases, a total impact in hours, and an optional flow-efficiency breakdown that splits
 * processing and waiting hours overall and per activity.
 */
namespace WelveLia.Mining.Models;

public sealed record ValueAnalysisResult(
    IReadOnlyList<ValueFinding> Findings,
    double TotalImpactHours)
{
    /// <summary>
    /// A single shared instance with no findings and zero impact hours, and no flow data.
    /// </summary>
    public static ValueAnalysisResult Empty { get; } = new([], 0);

    public FlowEfficiency? Flow { get; init; }
}

public sealed record FlowEfficiency(
    bool Available,
    double EfficiencyPercent,
    double ProcessingHours,
    double WaitingHours,
    IReadOnlyList<ActivityFlowEfficiency> Activities);

public sealed record ActivityFlowEfficiency(
    string Activity,
    double EfficiencyPercent,
    double ProcessingHours,
    double WaitingHours);

public sealed record ValueFinding(
    string Category,
    string Title,
    string RelatedEntity,
    double ImpactHours,
    int ImpactedCases,
    string CostModel,
    IReadOnlyList<ValueEvidenceItem> Evidence)
{
    public IReadOnlyList<ValueAffectedCase> AffectedCases { get; init; } = [];
}

public sealed record ValueEvidenceItem(string Label, string Value);
public sealed record ValueAffectedCase(string CaseId, double ValueHours);
