namespace WelveLia.Mining.Models.Kpi;

/// <summary>
/// A business target evaluated against the current mapping — the right side of the reality-vs-target
/// comparison. The numeric goal lives here rather than on the value drivers, which carry only the
/// event trigger. <paramref name="Kind"/> selects what is measured; <paramref name="Activity"/> /
/// <paramref name="ToActivity"/> scope it. Direction is implied by the kind (breach = actual above
/// <paramref name="TargetValue"/> for duration/rework targets; breach = actual below it for
/// throughput). Units: durations in hours, rates as rate/day, counts as count/day.
/// </summary>
public sealed record KpiTarget(
    string Kind,
    string Name,
    double TargetValue,
    string? Activity = null,
    string? ToActivity = null);
