/*
 * Immutable records pairing baseline and projected case metrics with hours saved, breach reduction
 * and supporting evidence.
 */
namespace WelveLia.Mining.Models.WhatIf;

public sealed record WhatIfResult(
    WhatIfMetrics Baseline,
    WhatIfMetrics Projected,
    double SavedHours,
    int SlaBreachReduction,
    IReadOnlyList<ValueEvidenceItem> Evidence)
{
    /// <summary>
    /// Shared all-zero result with an empty evidence array, returned as one instance on every
    /// access.
    /// </summary>
    public static WhatIfResult Empty { get; } = new(
        WhatIfMetrics.Zero,
        WhatIfMetrics.Zero,
        0,
        0,
        Array.Empty<ValueEvidenceItem>());
}

public sealed record WhatIfMetrics(
    double MedianCaseHours,
    double P95CaseHours,
    double TotalCaseHours,
    int SlaBreaches,
    int CaseCount)
{
    public static WhatIfMetrics Zero { get; } = new(0, 0, 0, 0, 0);
}
