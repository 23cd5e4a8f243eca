namespace WelveLia.Mining.Models.Kpi;

/// <summary>Supported <see cref="KpiTarget"/> kinds.</summary>
public static class KpiTargetKind
{
    /// <summary>Total case duration, hours. Breach above target by default.</summary>
    public const string CaseDuration = "case-duration";

    /// <summary>Average occurrence duration of an activity, hours. Scopes to <see cref="KpiTarget.Activity"/>.</summary>
    public const string ActivityDuration = "activity-duration";

    /// <summary>Average wait between two activities, hours. Scopes to Activity → ToActivity.</summary>
    public const string TransitionDuration = "transition-duration";

    /// <summary>Share of cases with rework, as a rate 0..1 per day. Breach above target.</summary>
    public const string ReworkRate = "rework-rate";

    /// <summary>Case completions per day. Breach below target.</summary>
    public const string Throughput = "throughput";

    /// <summary>All kinds, for UI pickers.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        CaseDuration, ActivityDuration, TransitionDuration, ReworkRate, Throughput,
    ];
}
