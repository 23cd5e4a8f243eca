/*
 * Three private methods build telemetry snapshots for insight feedback, insights and comparison
 * rules. Each one reads a narrow projection of a single table with no change tracking, loads every
 * row into memory, and then computes totals, groupings and distinct counts on that list. They
 * share only the database context and the counting and bucketing helpers. None depends on another,
 * so they can be called in any order.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Models.Telemetry;
using WelveLia.AI.Services.Comparison.Monitoring;

namespace WelveLia.AI.Services.Telemetry;

public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    private async Task<InsightFeedbackTelemetry> GetInsightFeedbackAsync(CancellationToken cancellationToken)
    {
        // The projection keeps only three columns, but the whole table is loaded, so the distinct
        // counts below run in memory rather than in SQL.
        var feedback = await dbContext.InsightFeedbacks.AsNoTracking()
            .Select(row => new { row.Feedback, row.InsightId, row.UserId })
            .ToListAsync(cancellationToken);

        return new InsightFeedbackTelemetry
        {
            Total = feedback.Count,
            ByType = CountBy(feedback, row => row.Feedback.ToString()),
            DistinctInsights = feedback.Select(row => row.InsightId).Distinct().Count(),
            DistinctUsers = feedback.Select(row => row.UserId).Distinct().Count()
        };
    }

    private async Task<InsightsTelemetry> GetInsightsAsync(CancellationToken cancellationToken)
    {
        var rows = await dbContext.PigInsights.AsNoTracking()
            .Select(insight => new
            {
                insight.Category,
                insight.Severity,
                insight.Surface,
                insight.Source,
                insight.Status,
                insight.IsDismissed,
                HasEvidence = insight.EvidenceJson != null,
                insight.Confidence,
                insight.OccurrenceCount,
                insight.ProcessMapId
            })
            .ToListAsync(cancellationToken);

        return new InsightsTelemetry
        {
            Total = rows.Count,
            ByCategory = CountBy(rows, row => Normalize(row.Category)),
            BySeverity = CountBy(rows, row => Normalize(row.Severity)),
            BySurface = CountBy(rows, row => Normalize(row.Surface)),
            BySource = CountBy(rows, row => Normalize(row.Source)),
            ByStatus = CountBy(rows, row => Normalize(row.Status)),
            Dismissed = rows.Count(row => row.IsDismissed),
            Grounded = rows.Count(row => row.HasEvidence),
            ByOccurrence = CountBy(rows, row => OccurrenceBucket(row.OccurrenceCount)),
            ByConfidenceBucket = CountBy(rows, row => ConfidenceBucket(row.Confidence)),
            DistinctProcessMapsWithActive = rows.Where(row => row.Status == "Active").Select(row => row.ProcessMapId).Distinct().Count()
        };
    }

    private async Task<MonitoringTelemetry> GetMonitoringAsync(CancellationToken cancellationToken)
    {
        var rules = await dbContext.ComparisonRules.AsNoTracking()
            .Select(rule => new { rule.Status, rule.Trigger, rule.BaselineMode, rule.Notify, rule.Severity, rule.Source, rule.LastEvalError, rule.ConditionsJson })
            .ToListAsync(cancellationToken);

        // Maps a field group name to the number of conditions in that group, summed over every
        // rule.
        var fieldCounts = new Dictionary<string, int>();
        var totalConditions = 0;
        foreach (var rule in rules)
        {
            foreach (ComparisonRuleCondition condition in ParseConditions(rule.ConditionsJson))
            {
                totalConditions++;
                // A condition whose field is not in the registry is counted under "Unknown". For
                // example, rules with 3 and 1 conditions give TotalConditions = 4, spread over
                // their groups.
                var group = ComparisonDiffFieldRegistry.Fields.TryGetValue(condition.Field, out var descriptor) ? descriptor.Group : "Unknown";
                // GetValueOrDefault returns 0 for a group seen for the first time, so the first
                // hit stores 1.
                fieldCounts[group] = fieldCounts.GetValueOrDefault(group) + 1;
            }
        }

        return new MonitoringTelemetry
        {
            Total = rules.Count,
            ByStatus = CountBy(rules, row => Normalize(row.Status)),
            ByTrigger = CountBy(rules, row => Normalize(row.Trigger)),
            ByBaselineMode = CountBy(rules, row => Normalize(row.BaselineMode)),
            ByNotify = CountBy(rules, row => Normalize(row.Notify)),
            BySeverity = CountBy(rules, row => Normalize(row.Severity)),
            BySource = CountBy(rules, row => Normalize(row.Source)),
            WithError = rules.Count(row => !string.IsNullOrEmpty(row.LastEvalError)),
            ConditionFieldsByGroup = fieldCounts,
            TotalConditions = totalConditions
        };
    }
}
