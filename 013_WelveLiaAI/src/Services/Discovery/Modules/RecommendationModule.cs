/*
 * On "MiningCompleted" it loads every stored recommendation for the business process and measures
 * the accepted ones against the current per-activity sojourn times. When a forward forecast with
 * open cases and a case-risk result are present, it asks the prescriptive service for drafts and
 * merges them into the stored set. Measurement changes tracked entities in place and the merge
 * adds and removes rows; a single SaveChangesAsync at the end persists all of it together.
 * "proposed" rows are refreshed or removed by each run, "accepted" rows become "measured" once
 * their target activity has performance data, and other statuses are left alone. No signals are
 * emitted.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Causal;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Prescription;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Прескриптивный модуль. По прогнозу и кейсам под риском строит вмешательства
/// и замыкает петлю «обнаружить -> улучшить -> измерить»:
/// 1) каждый запуск измеряет эффект принятых рекомендаций по новым фактам
///    относительно базового снимка (до/после);
/// 2) вмешательства возвращаются предложениями (статус "proposed"):
///    пользователь принимает или отклоняет, прогон вмешательства не трогает.
/// </summary>
public sealed class RecommendationModule : IDiscoveryModule
{
    /// <summary>
    /// Порог значимости эффекта.
    /// </summary>
    private const double EffectThreshold = 0.05;

    private readonly AiDbContext _dbContext;
    private readonly IPrescriptiveService _prescriptiveService;

    public RecommendationModule(AiDbContext dbContext, IPrescriptiveService prescriptiveService)
    {
        _dbContext = dbContext;
        _prescriptiveService = prescriptiveService;
    }

    public string Name => "Recommendation";

    public string Purpose => "Прескриптивные рекомендации с измерением фактического эффекта";

    public IReadOnlyList<string> ReactsTo { get; } = ["MiningCompleted"];

    public IReadOnlyList<string> Produces { get; } = [];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        var forecast = context.Get<ForwardForecastResult>("forecast.forward");
        var caseRisk = context.Get<CaseRiskResult>("risk.cases");
        var performance = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");

        // The list is loaded once and shared by both steps. A row measured in this run already has
        // status "measured" when UpsertProposals checks it, so it is not treated as a proposal.
        var existing = await _dbContext.ProcessRecommendations
            .Where(recommendation => recommendation.BusinessProcessId == context.BusinessProcessId)
            .ToListAsync(cancellationToken);

        // 1) Измерение эффекта принятых рекомендаций новым прогоном
        MeasureAcceptedRecommendations(existing, performance, context.Id);

        // 2) Новые предложения
        if (forecast is not null && forecast.TotalOpenCases > 0 && caseRisk is not null)
        {
            // This takes the smallest "case-duration" target for the process. Casting to double?
            // makes FirstOrDefaultAsync return null instead of 0 when no target exists.
            double? targetCaseHours = await _dbContext.BusinessProcessKpiTargets
                .Where(target => target.BusinessProcessId == context.BusinessProcessId
                    && target.Kind == "case-duration")
                .Select(target => (double?)target.TargetValue)
                .OrderBy(value => value)
                .FirstOrDefaultAsync(cancellationToken);

            RecommendationResult result = _prescriptiveService.Recommend(
                forecast, caseRisk.Cases, targetCaseHours);

            UpsertProposals(existing, result.Recommendations, context.BusinessProcessId, context.Id);
        }

        // The save runs even when no proposals were made, so measurements alone are still
        // persisted.
        await _dbContext.SaveChangesAsync(cancellationToken);
        return [];
    }

    /// <summary>
    /// Измерить принятые рекомендации: текущее среднее время пребывания в целевой
    /// активности сравнивается с базовым снимком, эффект оценивается
    /// <see cref="CausalEffectEstimator"/> с учётом тренда контрольных активностей.
    /// </summary>
    private void MeasureAcceptedRecommendations(
        List<ProcessRecommendation> existing, PerformanceAnalysisResult? performance, Guid runId)
    {
        if (performance is null)
        {
            return;
        }

        // GroupBy then First keeps the first entry per activity name, so a duplicate name cannot
        // make ToDictionary throw. Values are in hours; for example, an average sojourn of 1 day 6
        // hours becomes 30.0.
        var currentSojourn = performance.ActivityPerformances
            .GroupBy(activity => activity.Activity)
            .ToDictionary(group => group.Key, group => group.First().AvgSojournTime.TotalHours);
        var measuredAt = DateTime.UtcNow;

        foreach (ProcessRecommendation recommendation in existing)
        {
            // Rows that are not accepted, have no target, or whose target is absent from current
            // performance are skipped. Those rows stay "accepted" and are tried again on the next
            // run.
            if (recommendation.Status != "accepted" || string.IsNullOrEmpty(recommendation.TargetActivity)
                || !currentSojourn.TryGetValue(recommendation.TargetActivity, out double outcome))
            {
                continue;
            }

            // A missing or malformed snapshot yields an empty baseline and is passed to the
            // estimator unchanged.
            IReadOnlyDictionary<string, double> baseline = DeserializeSnapshot(recommendation.BaselineSnapshotJson);
            CausalEffectResult effect = CausalEffectEstimator.Estimate(
                recommendation.TargetActivity, baseline, currentSojourn);

            // The outcome is rounded to one decimal, so 30.04 hours is stored as 30.0; the effect
            // figures are stored exactly as the estimator returns them.
            recommendation.OutcomeValue = Math.Round(outcome, 1);
            recommendation.EffectDelta = effect.NaiveDelta;
            recommendation.CausalAttributableDelta = effect.AttributableDelta;
            recommendation.ControlTrendDelta = effect.ControlTrendDelta;
            recommendation.EffectConfidence = effect.Confidence;
            recommendation.EffectVerdict = effect.Verdict;
            recommendation.MeasuredAt = measuredAt;
            recommendation.MeasuredRunId = runId;
            // Measurement happens once per accepted row, because later runs skip any row whose
            // status is no longer "accepted".
            recommendation.Status = "measured";
            recommendation.UpdatedAt = measuredAt;
        }
    }

    /// <summary>
    /// An empty string, a JSON null literal, or text that raises JsonException all produce an empty
    /// dictionary instead of an exception.
    /// </summary>
    private static IReadOnlyDictionary<string, double> DeserializeSnapshot(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return new Dictionary<string, double>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, double>>(json)
                ?? new Dictionary<string, double>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, double>();
        }
    }

    /// <summary>
    /// Вставить предложения новых вмешательств и убрать предложения, которые
    /// больше не подтверждаются прогоном. Обязательства (принятые и измеренные)
    /// остаются без изменений.
    /// </summary>
    private void UpsertProposals(
        List<ProcessRecommendation> existing,
        IReadOnlyList<Recommendation> drafts,
        Guid businessProcessId,
        Guid runId)
    {
        // RecommendationKey must be unique among the process's rows; a duplicate key makes
        // ToDictionary throw.
        var byKey = existing.ToDictionary(recommendation => recommendation.RecommendationKey);
        var now = DateTime.UtcNow;
        var draftKeys = drafts.Select(draft => draft.Key).ToHashSet();

        // A stale proposal is one still "proposed" whose key is not among the current drafts. For
        // example, a row keyed X from an earlier run is removed when the drafts carry only Y,
        // while accepted or measured rows are kept whatever the drafts say.
        var staleProposals = existing
            .Where(recommendation => recommendation.Status == "proposed"
                && !draftKeys.Contains(recommendation.RecommendationKey))
            .ToList();
        if (staleProposals.Count > 0)
        {
            _dbContext.ProcessRecommendations.RemoveRange(staleProposals);
        }

        foreach (Recommendation draft in drafts)
        {
            // The serialized cases are computed before the branch, so they are also computed for
            // drafts that are then skipped.
            string affectedCasesJson = JsonSerializer.Serialize(draft.AffectedCases);

            if (byKey.TryGetValue(draft.Key, out ProcessRecommendation? current))
            {
                // Any status other than "proposed" marks a user decision. Such a row is neither
                // overwritten nor proposed again under the same key.
                if (current.Status is not ("proposed"))
                {
                    continue;
                }

                current.Type = draft.Type;
                current.TargetActivity = draft.TargetActivity;
                current.Title = draft.Title;
                current.Rationale = draft.Rationale;
                current.ExpectedBenefitHours = draft.ExpectedBenefitHours;
                current.AffectedCasesJson = affectedCasesJson;
                // ProposedRunId moves to the latest run that still supports the proposal, while
                // CreatedAt keeps its first value.
                current.ProposedRunId = runId;
                current.UpdatedAt = now;
            }
            else
            {
                // New rows start as "proposed" with a fresh Id. They are only added to the context
                // and are written by the SaveChangesAsync in ProcessAsync.
                _dbContext.ProcessRecommendations.Add(new ProcessRecommendation
                {
                    Id = Guid.NewGuid(),
                    BusinessProcessId = businessProcessId,
                    RecommendationKey = draft.Key,
                    Type = draft.Type,
                    TargetActivity = draft.TargetActivity,
                    Title = draft.Title,
                    Rationale = draft.Rationale,
                    ExpectedBenefitHours = draft.ExpectedBenefitHours,
                    AffectedCasesJson = affectedCasesJson,
                    Status = "proposed",
                    ProposedRunId = runId,
                    CreatedAt = now,
                    UpdatedAt = now,
                });
            }
        }
    }
}
