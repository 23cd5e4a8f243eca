namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Resolved value of a <see cref="MetricName"/> for a tenant. Returned by
/// <see cref="IThresholdOverrideStore.GetOverrideAsync"/>; carries the audit
/// trail (Reason / UserId / OverriddenAt) forward from the row.
///
/// Null entries on WarningBound / CriticalBound mean "fall back to the
/// const default" — partial overrides remain valid so a tenant can
/// tighten g2 without redefining g1 or g3.
/// </summary>
/// <param name="WarningBound">Resolved g1 warning bound; null = use
/// <see cref="HealthThresholds.DefaultWarningBound"/>.</param>
/// <param name="CriticalBound">Resolved g2 critical bound; null = use
/// <see cref="HealthThresholds.DefaultCriticalBound"/>.</param>
/// <param name="Reason">Free-form analyst rationale persisted alongside the
/// threshold.</param>
/// <param name="UserId">Analyst identity.</param>
/// <param name="OverriddenAt">UTC stamp.</param>
public sealed record ThresholdOverride(
    double? WarningBound,
    double? CriticalBound,
    string Reason,
    string UserId,
    DateTime OverriddenAt);
