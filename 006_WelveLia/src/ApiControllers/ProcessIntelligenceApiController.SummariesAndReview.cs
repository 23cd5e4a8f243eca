/*
 * Serves read-only views of one stored discovery pipeline run, identified by contextId, and
 * exports a process review built from it. Every action first loads the run without change
 * tracking, then checks that the caller has Reader access to the run's business process. The four
 * summary actions deserialize one JSON snapshot column each and reshape it into an anonymous
 * camelCase response. The review actions share BuildReviewTipTapAsync, which combines all four
 * snapshots with open recommendations into TipTap JSON. That JSON is either returned for editing
 * or converted to DOCX, and an edited copy can be posted back for conversion.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.AI.Persistence;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    /// <summary>
    /// Value findings summary for a run: 404 for an unknown run, 403 without Reader access, 204
    /// when there is no value snapshot or it has no findings. The run is looked up before access is
    /// checked, so an unknown id answers 404 whatever the caller's rights.
    /// </summary>
    [HttpGet]
    [ActionName("value/summary")]
    public async Task<IActionResult> GetValueSummary([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();
        // Only a null column is treated as absent here; the stored text is otherwise passed
        // straight to the deserializer.
        if (run.ValueResultsJson is not { } json) return NoContent();
        var result = JsonSerializer.Deserialize<WelveLia.Mining.Models.ValueAnalysisResult>(json);
        // A snapshot that deserializes to null (for example the literal null) is handled the same
        // as one with zero findings.
        if (result is null || result.Findings.Count == 0) return NoContent();
        return Ok(ProjectValueSummaryResponse(result));
    }

    /// <summary>
    /// Copies the value result field by field into an anonymous shape, so the response keeps these
    /// names whatever the model's own serialization would produce; a missing Flow becomes a null
    /// flow rather than an empty object.
    /// </summary>
    private static object ProjectValueSummaryResponse(WelveLia.Mining.Models.ValueAnalysisResult result)
    {
        return new
        {
            totalImpactHours = result.TotalImpactHours,
            findings = result.Findings.Select(finding => new
            {
                category = finding.Category,
                title = finding.Title,
                relatedEntity = finding.RelatedEntity,
                impactHours = finding.ImpactHours,
                impactedCases = finding.ImpactedCases,
                costModel = finding.CostModel,
                evidence = finding.Evidence.Select(item => new
                {
                    label = item.Label,
                    value = item.Value
                }),
                affectedCases = finding.AffectedCases.Select(item => new
                {
                    caseId = item.CaseId,
                    valueHours = item.ValueHours
                })
            }),
            flow = result.Flow is null ? null : new
            {
                available = result.Flow.Available,
                efficiencyPercent = result.Flow.EfficiencyPercent,
                processingHours = result.Flow.ProcessingHours,
                waitingHours = result.Flow.WaitingHours,
                activities = result.Flow.Activities.Select(activity => new
                {
                    activity = activity.Activity,
                    efficiencyPercent = activity.EfficiencyPercent,
                    processingHours = activity.ProcessingHours,
                    waitingHours = activity.WaitingHours
                })
            }
        };
    }

    /// <summary>KPI health summary.</summary>
    [HttpGet]
    [ActionName("kpi/summary")]
    public async Task<IActionResult> GetKpiSummary([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();
        // Same NotFound, Forbid, NoContent sequence as the value summary, keyed on the KPI
        // snapshot.
        if (run.KpiResultsJson is not { } json) return NoContent();
        var result = JsonSerializer.Deserialize<WelveLia.Mining.Models.Kpi.KpiEvaluationResult>(json);
        // The 204 is decided by the outcome count alone, so a result with outcomes but zero
        // violations still returns 200.
        if (result is null || result.Outcomes.Count == 0) return NoContent();
        return Ok(ProjectKpiSummaryResponse(result));
    }

    /// <summary>
    /// Sorting on the boolean descending puts true first. For example, outcomes A (violated,
    /// magnitude 2), B (met, magnitude 5) and C (violated, magnitude 7) come out as C, A, B. The
    /// status match is an exact, case-sensitive string comparison.
    /// </summary>
    private static object ProjectKpiSummaryResponse(WelveLia.Mining.Models.Kpi.KpiEvaluationResult result)
    {
        // Violations first, then by breach magnitude.
        return new
        {
            violatedCount = result.ViolatedCount,
            outcomes = result.Outcomes
                .OrderByDescending(outcome => outcome.Status == "violated")
                .ThenByDescending(outcome => outcome.BreachMagnitude)
                .Select(outcome => new
                {
                    kind = outcome.Target.Kind,
                    name = outcome.Target.Name,
                    targetValue = outcome.Target.TargetValue,
                    activity = outcome.Target.Activity,
                    status = outcome.Status,
                    actualValue = outcome.ActualValue,
                    breachMagnitude = outcome.BreachMagnitude,
                    violatingCaseCount = outcome.ViolatingCaseCount,
                    violatingCases = outcome.ViolatingCases,
                    evidence = outcome.Evidence.Select(item => new
                    {
                        label = item.Label,
                        value = item.Value
                    })
                })
        };
    }

    /// <summary>Predictive at-risk summary with the per-case risk list.</summary>
    [HttpGet]
    [ActionName("risk/cases")]
    public async Task<IActionResult> GetCaseRisk([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();
        // Risk snapshot lookup; 204 when the column is null or the result lists no cases.
        if (run.CaseRiskJson is not { } json) return NoContent();
        var result = JsonSerializer.Deserialize<WelveLia.Mining.Models.Risk.CaseRiskResult>(json);
        if (result is null || result.Cases.Count == 0) return NoContent();
        return Ok(ProjectCaseRiskResponse(result));
    }

    /// <summary>
    /// Quality metrics are optional and serialize as null when absent; model drivers and risk
    /// factors are passed through as they are, without reshaping.
    /// </summary>
    private static object ProjectCaseRiskResponse(WelveLia.Mining.Models.Risk.CaseRiskResult result)
    {
        return new
        {
            highRiskCount = result.HighRiskCount,
            modelDrivers = result.ModelDrivers,
            quality = result.Quality is null ? null : new
            {
                remainingModel = result.Quality.RemainingModel,
                remainingMaeHours = result.Quality.RemainingMaeHours,
                remainingBaselineMaeHours = result.Quality.RemainingBaselineMaeHours,
                breachModel = result.Quality.BreachModel,
                breachAuc = result.Quality.BreachAuc,
                breachBaselineAuc = result.Quality.BreachBaselineAuc,
                validationCases = result.Quality.ValidationCases
            },
            cases = result.Cases.Select(risk => new
            {
                caseId = risk.CaseId,
                currentActivity = risk.CurrentActivity,
                elapsedHours = risk.ElapsedHours,
                predictedRemainingHoursP50 = risk.PredictedRemainingHoursP50,
                predictedRemainingHoursP90 = risk.PredictedRemainingHoursP90,
                predictedTotalHoursP50 = risk.PredictedTotalHoursP50,
                riskScore = risk.RiskScore,
                riskLevel = risk.RiskLevel,
                slaBreachProbability = risk.SlaBreachProbability,
                alreadyBreached = risk.AlreadyBreached,
                riskFactors = risk.RiskFactors,
                evidence = risk.Evidence.Select(item => new
                {
                    label = item.Label,
                    value = item.Value
                })
            })
        };
    }

    /// <summary>Forward forecast summary. Rollup + stage list.</summary>
    [HttpGet]
    [ActionName("forecast/summary")]
    public async Task<IActionResult> GetForwardForecast([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();
        if (run.ForwardForecastJson is not { } json) return NoContent();
        var result = JsonSerializer.Deserialize<WelveLia.Mining.Models.Forecast.ForwardForecastResult>(json);
        // Emptiness is judged by the open-case total rather than the stage list, so a forecast
        // with zero open cases returns 204 even if stages are present.
        if (result is null || result.TotalOpenCases == 0) return NoContent();
        return Ok(ProjectForecastResponse(result));
    }

    /// <summary>
    /// Flattens the forecast rollup and its per-stage rows; evidence pairs are reshaped to label
    /// and value as in the other summaries.
    /// </summary>
    private static object ProjectForecastResponse(WelveLia.Mining.Models.Forecast.ForwardForecastResult result)
    {
        return new
        {
            horizonDays = result.HorizonDays,
            totalOpenCases = result.TotalOpenCases,
            projectedSlaBreaches = result.ProjectedSlaBreaches,
            totalHoursAtRisk = result.TotalHoursAtRisk,
            expectedCompletionsInHorizon = result.ExpectedCompletionsInHorizon,
            openCasesBeyondHorizon = result.OpenCasesBeyondHorizon,
            emergingBottleneck = result.EmergingBottleneck,
            stages = result.Stages.Select(stage => new
            {
                activity = stage.Activity,
                openCases = stage.OpenCases,
                expectedRemainingHours = stage.ExpectedRemainingHours,
                highRiskCases = stage.HighRiskCases,
                breachedCases = stage.BreachedCases,
                hoursAtRisk = stage.HoursAtRisk
            }),
            evidence = result.Evidence.Select(item => new
            {
                label = item.Label,
                value = item.Value
            })
        };
    }

    /// <summary>
    /// Builds the review straight from the stored run and returns it as DOCX, with no analyst
    /// edits. It returns 204 under the same condition as the TipTap endpoint, because both call the
    /// same builder.
    /// </summary>
    [HttpGet]
    [ActionName("review/export")]
    public async Task<IActionResult> ExportProcessReview([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();

        var tipTapJson = await BuildReviewTipTapAsync(run, cancellationToken);
        if (tipTapJson is null) return NoContent();
        // A new converter instance is created for each request and the cancellation token is
        // forwarded into the conversion.
        var docx = await new WelveLia.Export.TipTapToDocx.TipTapToDocxConverter().ConvertAsync(tipTapJson, cancellationToken: cancellationToken);
        return ReviewDocxFile(docx, run.BusinessProcessId);
    }

    /// <summary>
    /// Renders one stored run as TipTap JSON. The front-end loads this into a TipTap editor,
    /// lets the analyst adjust it, and then posts it to <see cref="ExportProcessReviewDocx"/>.
    /// 204 when the run holds nothing to report.
    /// </summary>
    [HttpGet]
    [ActionName("review/tiptap")]
    public async Task<IActionResult> GetProcessReviewTipTap([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();

        var tipTapJson = await BuildReviewTipTapAsync(run, cancellationToken);
        // The JSON string is written as is with an application/json content type, so it is not
        // serialized a second time.
        return tipTapJson is null ? NoContent() : Content(tipTapJson, "application/json");
    }

    /// <summary>
    /// Converts the analyst-edited TipTap document (POSTed as JSON in the request body) to DOCX.
    /// </summary>
    [HttpPost]
    [ActionName("review/export-docx")]
    public async Task<IActionResult> ExportProcessReviewDocx([FromQuery] Guid contextId, [FromBody] ProcessReviewExportRequest request, CancellationToken cancellationToken)
    {
        // The run is loaded only to confirm it exists and to authorize the caller; the document
        // content comes entirely from the request body, not from the run's snapshots.
        var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == contextId, cancellationToken);
        if (run is null) return NotFound();
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, WelveLia.Shared.Enums.AccessRole.Reader, cancellationToken)) return Forbid();
        // A missing body, a null TipTapJson, or a whitespace-only value all give 400. Because this
        // check runs first, the non-null use of request on the next line is reached only with a
        // body present.
        if (string.IsNullOrWhiteSpace(request?.TipTapJson)) return BadRequest(new { error = "Пустой документ" });
        var docx = await new WelveLia.Export.TipTapToDocx.TipTapToDocxConverter().ConvertAsync(request.TipTapJson, cancellationToken: cancellationToken);
        return ReviewDocxFile(docx, run.BusinessProcessId);
    }

    /// <summary>
    /// The download file name embeds the business process id, so exports of different runs of the
    /// same process share a name.
    /// </summary>
    private FileContentResult ReviewDocxFile(byte[] docx, Guid businessProcessId) =>
        File(docx, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", $"process-review-{businessProcessId}.docx");

    /// <summary>
    /// Returns null when the run yields nothing to report; both review endpoints map that null to
    /// 204.
    /// </summary>
    private async Task<string?> BuildReviewTipTapAsync(WelveLia.AI.Models.Discovery.DiscoveryPipelineRun run, CancellationToken cancellationToken)
    {
        // A missing process row does not stop the build; the context falls back to a fixed name
        // below.
        var process = await _aiDbContext.BusinessProcesses.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == run.BusinessProcessId, cancellationToken);
        // Takes open recommendations only (status other than dismissed), highest expected benefit
        // first, capped at MaxScenarioPlanSteps entries, and projects them in the query into
        // export records.
        var recommendations = await _aiDbContext.ProcessRecommendations.AsNoTracking()
            .Where(rec => rec.BusinessProcessId == run.BusinessProcessId && rec.Status != "dismissed")
            .OrderByDescending(rec => rec.ExpectedBenefitHours)
            .Take(MaxScenarioPlanSteps)
            .Select(rec => new WelveLia.Export.ProcessReview.ProcessReviewRecommendation(rec.Title, rec.ExpectedBenefitHours, rec.TargetActivity, rec.Status, rec.EffectVerdict, rec.CausalAttributableDelta))
            .ToListAsync(cancellationToken);
        // The date is the completion time, or the start time for a run that never completed.
        // Snapshots go through DeserializeRunSnapshot, so an empty column becomes null instead of
        // reaching the deserializer. An empty recommendation list is passed as null so the check
        // below can treat it as absent.
        var context = new WelveLia.Export.ProcessReview.ProcessReviewContext(
            process?.Name ?? "Процесс",
            run.CompletedAt ?? run.StartedAt,
            null,
            DeserializeRunSnapshot<WelveLia.Mining.Models.ValueAnalysisResult>(run.ValueResultsJson),
            DeserializeRunSnapshot<WelveLia.Mining.Models.Kpi.KpiEvaluationResult>(run.KpiResultsJson),
            DeserializeRunSnapshot<WelveLia.Mining.Models.Risk.CaseRiskResult>(run.CaseRiskJson),
            DeserializeRunSnapshot<WelveLia.Mining.Models.Forecast.ForwardForecastResult>(run.ForwardForecastJson),
            recommendations.Count > 0 ? recommendations : null);
        // Nothing to report only when all five sections are null. For example, a run with no
        // snapshot columns whose recommendations are all dismissed returns null; a single open
        // recommendation is enough to produce a document.
        if (context.Value is null && context.Kpi is null && context.Risk is null && context.Forecast is null && context.Recommendations is null) return null;
        return WelveLia.Export.ProcessReview.ProcessReviewTipTapBuilder.Build(context);
    }

    /// <summary>
    /// Null and zero-length strings both give null; any other text is deserialized with default
    /// options.
    /// </summary>
    private static T? DeserializeRunSnapshot<T>(string? json) where T : class =>
        json is { Length: > 0 } raw ? JsonSerializer.Deserialize<T>(raw) : null;
}
