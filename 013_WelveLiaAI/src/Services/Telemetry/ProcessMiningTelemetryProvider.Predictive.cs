/*
 * Builds a snapshot of predictive-analytics telemetry from the database. KPI targets, discovery
 * pipeline runs and process recommendations are each read untracked, with only the columns needed.
 * They are awaited one after another on the shared dbContext, along with risk model quality
 * samples. All counting and summing then happens in memory on the materialized lists.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.Telemetry;
using System.Text.Json;

namespace WelveLia.AI.Services.Telemetry;

public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    /// <summary>
    /// No process, date or status filter is applied, so every figure covers all rows in each table.
    /// </summary>
    private async Task<PredictiveTelemetry> GetPredictiveAsync(CancellationToken cancellationToken)
    {
        // Targets are grouped by their normalized Kind, while BusinessProcessesWithKpiTargets
        // counts distinct ids; for example, three targets on two processes give 3 and 2.
        var targets = await dbContext.BusinessProcessKpiTargets
            .AsNoTracking()
            .Select(target => new { target.Kind, target.BusinessProcessId })
            .ToListAsync(cancellationToken);
        // The query projects only null checks on the JSON columns, so the payloads themselves are
        // never loaded. One run can add to several of the Runs* counts.
        var runs = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Select(run => new
            {
                HasKpi = run.KpiResultsJson != null,
                HasRisk = run.CaseRiskJson != null,
                HasForecast = run.ForwardForecastJson != null,
                HasValue = run.ValueResultsJson != null
            })
            .ToListAsync(cancellationToken);
        // Status goes through Normalize before grouping. Rows with a null or empty EffectVerdict
        // or EffectConfidence are dropped from those two breakdowns instead. A null
        // CausalAttributableDelta is skipped in its sum.
        var recommendations = await dbContext.ProcessRecommendations
            .AsNoTracking()
            .Select(recommendation => new
            {
                recommendation.BusinessProcessId,
                recommendation.Status,
                recommendation.EffectVerdict,
                recommendation.EffectConfidence,
                recommendation.ExpectedBenefitHours,
                recommendation.CausalAttributableDelta
            })
            .ToListAsync(cancellationToken);
        // Risk quality is kept as sums plus sample counts rather than means; for example, two
        // samples with MAE 3 and 5 hours store 8 and 2.
        var risk = await GetRiskModelQualityAsync(cancellationToken);

        // Sum over an empty list returns zero, so an empty database produces zero totals and empty
        // breakdowns rather than an error.
        return new PredictiveTelemetry
        {
            KpiTargetsTotal = targets.Count,
            BusinessProcessesWithKpiTargets = targets.Select(target => target.BusinessProcessId).Distinct().Count(),
            KpiTargetsByKind = CountBy(targets, target => Normalize(target.Kind)),
            RunsWithKpiResults = runs.Count(run => run.HasKpi),
            RunsWithCaseRisk = runs.Count(run => run.HasRisk),
            RunsWithForecast = runs.Count(run => run.HasForecast),
            RunsWithValue = runs.Count(run => run.HasValue),
            RecommendationsTotal = recommendations.Count,
            BusinessProcessesWithRecommendations = recommendations.Select(recommendation => recommendation.BusinessProcessId).Distinct().Count(),
            RecommendationsByStatus = CountBy(recommendations, recommendation => Normalize(recommendation.Status)),
            RecommendationsByEffectVerdict = CountBy(
                recommendations.Where(recommendation => !string.IsNullOrEmpty(recommendation.EffectVerdict)),
                recommendation => recommendation.EffectVerdict!),
            RecommendationsByEffectConfidence = CountBy(
                recommendations.Where(recommendation => !string.IsNullOrEmpty(recommendation.EffectConfidence)),
                recommendation => recommendation.EffectConfidence!),
            ExpectedBenefitHoursTotal = recommendations.Sum(recommendation => recommendation.ExpectedBenefitHours),
            CausalAttributableHoursTotal = recommendations.Where(recommendation => recommendation.CausalAttributableDelta.HasValue).Sum(recommendation => recommendation.CausalAttributableDelta!.Value),
            RiskModelSamples = risk.Count,
            RiskModelByName = CountBy(risk, quality => Normalize(quality.RemainingModel)),
            RiskModelMaeHoursSum = risk.Sum(quality => quality.RemainingMaeHours),
            RiskModelBaselineMaeHoursSum = risk.Sum(quality => quality.RemainingBaselineMaeHours),
            BreachModelSamples = risk.Count(quality => quality.BreachAuc.HasValue),
            BreachAucSum = risk.Where(quality => quality.BreachAuc.HasValue).Sum(quality => quality.BreachAuc!.Value),
            BreachBaselineAucSum = risk.Where(quality => quality.BreachBaselineAuc.HasValue).Sum(quality => quality.BreachBaselineAuc!.Value)
        };
    }
}
