using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Hourly tick for Scheduled comparison rules: each due rule gets a snapshot of its window
/// (WindowDays, 30 by default, up to now) and is evaluated against it.
/// </summary>
public sealed class ComparisonRuleScheduler(
    AiDbContext dbContext,
    OcelWindowTraceReader traceReader,
    SnapshotBuilder snapshotBuilder,
    IComparisonRuleEvaluator evaluator,
    ILogger<ComparisonRuleScheduler> logger)
{
    public async Task TickAsync(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var rules = await dbContext.ComparisonRules
            .Where(rule => rule.Status == "Active" && rule.Trigger == ComparisonRuleTrigger.Scheduled)
            .ToListAsync(cancellationToken);
        foreach (var rule in rules.Where(rule => rule.LastEvaluatedAt is null || rule.LastEvaluatedAt.Value + Interval(rule.ScheduleInterval) <= now))
        {
            try
            {
                var from = now.AddDays(-(rule.WindowDays ?? 30));
                var window = await traceReader.ReadWindowAsync(rule.BusinessProcessId, from, now, cancellationToken);
                var candidate = snapshotBuilder.BuildFromTraces(rule.BusinessProcessId, $"{rule.Name} {now:yyyy-MM-dd HH:mm}",
                    "time-window", window.Traces, window.IsTruncated, from, now, null);
                dbContext.ProcessSnapshots.Add(candidate);
                await dbContext.SaveChangesAsync(cancellationToken);
                await evaluator.EvaluateAsync(rule, candidate, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Плановое правило сравнения {RuleId} не оценено", rule.Id);
            }
            dbContext.ChangeTracker.Clear();
        }
    }

    /// <summary>An unknown interval counts as daily.</summary>
    private static TimeSpan Interval(string? interval) => interval switch
    {
        ComparisonScheduleInterval.Hourly => TimeSpan.FromHours(1),
        ComparisonScheduleInterval.Weekly => TimeSpan.FromDays(7),
        _ => TimeSpan.FromDays(1),
    };
}
