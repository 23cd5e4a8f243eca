using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Kpi;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.Export.ProcessReview;

/// <summary>
/// All inputs required to render a process review document.
/// </summary>
/// <param name="ProcessName">The name of the process under review.</param>
/// <param name="ReportDate">The date of the report.</param>
/// <param name="TotalCases">The total number of cases in the analysis (optional).</param>
/// <param name="Value">The value analysis result.</param>
/// <param name="Kpi">The KPI evaluation result.</param>
/// <param name="Risk">The case risk result.</param>
/// <param name="Forecast">The forward forecast result.</param>
/// <param name="Recommendations">Optional list of recommendations (derived from bottleneck analysis or other sources).</param>
public sealed record ProcessReviewContext(
    string ProcessName,
    DateTime ReportDate,
    int? TotalCases,
    ValueAnalysisResult Value,
    KpiEvaluationResult Kpi,
    CaseRiskResult Risk,
    ForwardForecastResult Forecast,
    IReadOnlyList<ProcessReviewRecommendation>? Recommendations = null);

/// <summary>
/// A single recommendation item to appear in the process review document.
/// </summary>
/// <param name="Title">The recommendation title.</param>
/// <param name="ExpectedBenefitHours">Expected benefit in hours (may be zero if unknown).</param>
/// <param name="TargetActivity">The activity this recommendation targets.</param>
/// <param name="Status">The current status of the recommendation (e.g., Observed, Pending, Concerning).</param>
/// <param name="EffectVerdict">Verdict on whether the effect was confirmed, worsened, stable, or not yet measurable.</param>
/// <param name="CausalAttributableDelta">Causal effect delta in hours relative to comparison cohorts (optional).</param>
public sealed record ProcessReviewRecommendation(
    string Title, 
    double ExpectedBenefitHours, 
    string TargetActivity, 
    string Status, 
    string EffectVerdict, 
    double? CausalAttributableDelta);
