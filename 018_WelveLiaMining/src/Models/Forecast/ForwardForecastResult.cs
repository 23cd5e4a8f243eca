namespace WelveLia.Mining.Models.Forecast;

/// <summary>
/// A (horizon x stage) forward-looking forecast — the answer to "what will fail next week?" Unlike the
/// closed-log diagnostic of <see cref="ForecastResult"/>, this projects the <b>open</b> cases: how many
/// already carry a projected target breach at the horizon, the hours they are at risk of, and — given
/// the org's observed completion/arrival flow — how many cases are expected to <i>complete</i> within
/// the horizon. Computed by the rule-based <c>IFlowForecaster</c>; no ML model, deterministic.
/// </summary>
/// <param name="HorizonDays">The forecast horizon in days (clamped server-side to the feasible range).</param>
/// <param name="Stages">Per-stage (activity) risk ranking, descending by at-risk hours then high-risk cases.</param>
/// <param name="EmergingBottleneck">The stage most likely to become a bottleneck next, or <c>null</c> when none is at risk.</param>
/// <param name="ExpectedCompletionsInHorizon">Arrival-rate extrapolation, or <c>null</c> when history is too thin.</param>
/// <param name="Evidence">Straight from the latest mapping run; <c>ModelUsed</c> names the forecaster rule.</param>
public sealed record ForwardForecastResult(
    int HorizonDays,
    int TotalOpenCases,
    int ProjectedSlaBreaches,
    double TotalHoursAtRisk,
    int? ExpectedCompletionsInHorizon,
    int OpenCasesBeyondHorizon,
    string? EmergingBottleneck,
    IReadOnlyList<StageForecast> Stages,
    IReadOnlyList<ValueEvidenceItem> Evidence)
{
    /// <summary>No mapping run / nothing to forecast.</summary>
    public static ForwardForecastResult Empty { get; } = new(
        HorizonDays: 0, TotalOpenCases: 0, ProjectedSlaBreaches: 0, TotalHoursAtRisk: 0,
        ExpectedCompletionsInHorizon: null, OpenCasesBeyondHorizon: 0, EmergingBottleneck: null,
        Stages: [], Evidence: []);
}

/// <summary>One stage's at-risk open cases within the forecast horizon.</summary>
public sealed record StageForecast(
    string Activity,
    int OpenCases,
    double ExpectedRemainingHours,
    int HighRiskCases,
    int BreachedCases,
    double HoursAtRisk);
