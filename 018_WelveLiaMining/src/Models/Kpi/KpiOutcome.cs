namespace WelveLia.Mining.Models.Kpi;

/// <summary>
/// The measured result of evaluating a <see cref="KpiTarget"/> against the current mapping. Reports
/// the actual value, the distance to target (signed breach magnitude), and the violating-case
/// evidence — the same <see cref="ValueEvidenceItem"/> shape Monitor findings use — so growth cases
/// are reproducible and drillable back to the offending cases.
/// </summary>
/// <param name="Status">One of <see cref="KpiStatus"/>.</param>
/// <param name="ActualValue">The measured value; <c>null</c> when it could not be determined (no data, or below MinimumSupport).</param>
/// <param name="BreachMagnitude">Signed distance past target (≥ 0 when met). Unit matches the target's unit.</param>
public sealed record KpiOutcome(
    KpiTarget Target,
    string Status,
    double? ActualValue,
    double BreachMagnitude,
    int ViolatingCaseCount,
    IReadOnlyList<string> ViolatingCases,
    IReadOnlyList<ValueEvidenceItem> Evidence);
