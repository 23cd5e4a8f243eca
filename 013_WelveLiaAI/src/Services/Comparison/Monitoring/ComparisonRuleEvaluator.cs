using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Evaluates one comparison rule against a candidate snapshot: picks the baseline (pinned, or the
/// latest earlier snapshot of the process), turns the diff and conformance into field values,
/// checks the conditions and, outside the cooldown, stores and dispatches an alert.
/// </summary>
public sealed class ComparisonRuleEvaluator(
    AiDbContext dbContext,
    ComparisonDiffService diffService,
    ComparisonEvaluationCache cache,
    IConformanceMetricsProvider conformanceProvider,
    IComparisonAlertDispatcher dispatcher,
    ILogger<ComparisonRuleEvaluator> logger) : IComparisonRuleEvaluator
{
    public async Task EvaluateAsync(ComparisonRule rule, ProcessSnapshot candidate, CancellationToken cancellationToken)
    {
        var tracked = await dbContext.ComparisonRules.FirstAsync(item => item.Id == rule.Id, cancellationToken);
        var now = DateTime.UtcNow;
        tracked.LastEvaluatedAt = now;
        tracked.LastCandidateSnapshotId = candidate.Id;
        tracked.TimesEvaluated++;
        tracked.LastEvalError = null;
        tracked.LastEvalTriggered = false;
        try
        {
            var conditions = JsonSerializer.Deserialize<List<ComparisonRuleCondition>>(tracked.ConditionsJson, JsonSerializerOptions.Web) ?? [];
            var baseline = await FindBaselineAsync(tracked, candidate, cancellationToken);
            var values = new Dictionary<string, double>();
            ComparisonDiff? diff = null;
            if (baseline != null)
            {
                diff = await cache.GetOrAddDiffAsync(baseline.Id, candidate.Id, () => diffService.ComputeAsync(baseline.Id, candidate.Id, cancellationToken));
                values["addedActivities"] = diff.AddedActivities.Count;
                values["removedActivities"] = diff.RemovedActivities.Count;
                values["addedEdges"] = diff.AddedEdges.Count;
                values["removedEdges"] = diff.RemovedEdges.Count;
                values["frequencyShifts"] = diff.FrequencyShifts.Count;
                values["maxFrequencyShiftPercent"] = diff.FrequencyShifts
                    .Select(shift => shift.BaselineFrequency == 0 ? 100d : Math.Abs(shift.CandidateFrequency - shift.BaselineFrequency) * 100d / shift.BaselineFrequency)
                    .DefaultIfEmpty(0).Max();
                values["changedActivities"] = diff.AddedActivities.Count + diff.RemovedActivities.Count + diff.FrequencyShifts.Count;
                if (ComparisonDiffFieldRegistry.UsesConformanceFields(conditions))
                {
                    var conformance = await cache.GetOrAddConformanceAsync(baseline.Id, candidate.Id, () => conformanceProvider.ComputeAsync(baseline, candidate, cancellationToken));
                    values["conformanceFitness"] = conformance.Fitness;
                    values["conformancePrecision"] = conformance.Precision;
                    values["deviationCount"] = conformance.DeviationCount;
                }
            }
            else if (ComparisonDiffFieldRegistry.RequiresBaseline(conditions))
            {
                tracked.LastEvalError = "Нет эталонного снимка для сравнения";
            }

            var result = ComparisonConditionEvaluator.Evaluate(values, conditions);
            tracked.LastEvalTriggered = result.Triggered;
            // Within the cooldown a triggered rule records the evaluation but raises no new alert.
            if (result.Triggered && baseline != null
                && (tracked.LastAlertAt is null || tracked.LastAlertAt.Value.AddHours(tracked.CooldownHours) <= now))
            {
                tracked.TimesTriggered++;
                tracked.LastAlertAt = now;
                var alert = new ComparisonRuleAlert
                {
                    Id = Guid.NewGuid(), ComparisonRuleId = tracked.Id, BusinessProcessId = tracked.BusinessProcessId,
                    Severity = tracked.Severity, Title = tracked.Name,
                    Body = string.Join("; ", result.Matched.Select(match => $"{match.Field} {match.Operator} {match.Threshold} (факт {match.ActualValue:0.##})")),
                    MatchedConditionsJson = JsonSerializer.Serialize(result.Matched),
                    DiffSummaryJson = JsonSerializer.Serialize(values),
                    TriggeredAt = now, BaselineSnapshotId = baseline.Id, CandidateSnapshotId = candidate.Id, CreatedAt = now,
                };
                dbContext.ComparisonRuleAlerts.Add(alert);
                await dbContext.SaveChangesAsync(cancellationToken);
                await dispatcher.DispatchAsync(alert, tracked, cancellationToken);
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Правило сравнения {RuleId}: ошибка оценки", tracked.Id);
            tracked.LastEvalError = ex.Message;
        }
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task<ProcessSnapshot?> FindBaselineAsync(ComparisonRule rule, ProcessSnapshot candidate, CancellationToken cancellationToken)
    {
        if (rule.BaselineMode == "Pinned")
            return rule.PinnedBaselineSnapshotId is { } pinned
                ? await dbContext.ProcessSnapshots.FirstOrDefaultAsync(snapshot => snapshot.Id == pinned, cancellationToken)
                : null;
        var since = rule.WindowDays is { } days ? candidate.CreatedAt.AddDays(-days) : DateTime.MinValue;
        return await dbContext.ProcessSnapshots
            .Where(snapshot => snapshot.BusinessProcessId == candidate.BusinessProcessId && snapshot.Id != candidate.Id
                               && snapshot.CreatedAt <= candidate.CreatedAt && snapshot.CreatedAt >= since)
            .OrderByDescending(snapshot => snapshot.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
