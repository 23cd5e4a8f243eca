/*
 * Builds process-mining telemetry by running read-only, untracked queries on the AI database
 * context and folding the rows into metric records in memory. The queries project only the columns
 * they need, and the counts are checked against a set of known business process ids. SafeAsync
 * wraps a section so that any failure other than cancellation is logged and replaced by an empty
 * value. Helper functions bucket counts and confidences, turn blank labels into "unknown", take
 * nearest-rank percentiles and parse stored rule conditions leniently.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Persistence;
using WelveLia.Mining.Models.Risk;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.Telemetry;

/// <summary>
/// Aggregates platform telemetry on demand. Observability, agentic adoption, insights, discovery,
/// monitoring, alerts and predictive growth are platform-wide; per-process telemetry adds the insight,
/// feedback, monitoring and run activity scoped to each Business Process.
/// </summary>
public sealed partial class ProcessMiningTelemetryProvider(AiDbContext dbContext, ILogger<ProcessMiningTelemetryProvider> logger) : IProcessMiningTelemetryProvider
{
    /// <summary>
    /// Status is compared as text, so this matches runs whose stored status is the enum member's
    /// name, "Completed".
    /// </summary>
    private const string DiscoveryStatusCompleted = nameof(DiscoveryStatus.Completed);
    /// <summary>
    /// Web defaults read property names case-insensitively, so stored condition JSON binds whatever
    /// its letter case.
    /// </summary>
    private static readonly JsonSerializerOptions ConditionJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>A section that fails is logged and reported empty, so the rest of the snapshot still stands.</summary>
    private async Task<T> SafeAsync<T>(Func<Task<T>> section, T empty, string name)
    {
        // The filter lets cancellation propagate, so a cancelled snapshot stops instead of
        // reporting empty sections.
        try { return await section(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Process-mining telemetry section {Section} failed", name);
            return empty;
        }
    }

    /// <summary>
    /// Key selectors must not return null because ToDictionary rejects null keys; an empty input
    /// gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, int> CountBy<T>(IEnumerable<T> rows, Func<T, string> key) =>
        rows.GroupBy(key).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Surrounding spaces are trimmed so " High" and "High" count together, and null or blank
    /// values share one "unknown" bucket.
    /// </summary>
    private static string Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();

    /// <summary>
    /// Zero and negative counts fall into "1"; for example 5 gives "2-5", 6 gives "6-20" and 21
    /// gives "21+".
    /// </summary>
    private static string OccurrenceBucket(int count) => count switch { <= 1 => "1", <= 5 => "2-5", <= 20 => "6-20", _ => "21+" };

    /// <summary>
    /// Upper bounds are exclusive, so 0.7 lands in "0.7-0.9" and 0.9 in "&gt;=0.9"; negative values
    /// land in "&lt;0.5".
    /// </summary>
    private static string ConfidenceBucket(double? confidence) => confidence switch
    {
        null => "unknown", < 0.5 => "<0.5", < 0.7 => "0.5-0.7", < 0.9 => "0.7-0.9", _ => ">=0.9"
    };

    /// <summary>Nearest-rank percentile of an ascending list; null when it is empty.</summary>
    private static long? Percentile(List<long> sorted, int percent) =>
        sorted.Count == 0 ? null : sorted[Math.Clamp((int)Math.Ceiling(percent / 100.0 * sorted.Count) - 1, 0, sorted.Count - 1)];

    /// <summary>
    /// Null, blank, a JSON null literal or malformed JSON each yield an empty list instead of
    /// failing the caller.
    /// </summary>
    private static IReadOnlyList<ComparisonRuleCondition> ParseConditions(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<ComparisonRuleCondition>>(json, ConditionJsonOptions) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Passes the token straight to GetModelQualityAsync with no extra filtering.
    /// </summary>
    private Task<IReadOnlyList<ModelQuality>> GetRiskModelQualityAsync(CancellationToken cancellationToken) => GetModelQualityAsync(cancellationToken);

    /// <summary>Per business process: when it was created and when its first insight (AI hypothesis) appeared.</summary>
    public async Task<ProcessMiningProjectTtvMetrics[]> GetProjectsTtvAsync(CancellationToken cancellationToken)
    {
        var processes = await dbContext.BusinessProcesses.AsNoTracking().Select(p => new { p.Id, p.CreatedAt }).ToListAsync(cancellationToken);
        // Runs without a process map are dropped before the join, so an insight counts for a
        // process only through a run that produced its map; the earliest insight time per process
        // is kept.
        var firstInsights = await dbContext.DiscoveryPipelineRuns.AsNoTracking()
            .Where(run => run.PigProcessMapId != null)
            .Join(dbContext.PigInsights.AsNoTracking(), run => run.PigProcessMapId, insight => insight.ProcessMapId, (run, insight) => new { run.BusinessProcessId, insight.CreatedAt })
            .GroupBy(row => row.BusinessProcessId)
            .Select(g => new { BusinessProcessId = g.Key, First = g.Min(row => row.CreatedAt) })
            .ToDictionaryAsync(row => row.BusinessProcessId, row => row.First, cancellationToken);
        // Processes with no joined insight get null, for example a process that has never had a
        // run.
        return processes.Select(p => new ProcessMiningProjectTtvMetrics(p.Id, p.CreatedAt, firstInsights.TryGetValue(p.Id, out var first) ? first : null)).ToArray();
    }

    private async Task<AdoptionTelemetry> GetAdoptionAsync(CancellationToken cancellationToken)
    {
        var businessProcesses = await dbContext.BusinessProcesses
            .AsNoTracking()
            .Select(process => new
            {
                process.Id,
                HasIntentMap = process.IntentMapId != null,
                HasReferencePeriod = process.ReferencePeriodName != null
            })
            .ToListAsync(cancellationToken);

        // Used to ignore runs and definitions whose process id matches no listed process.
        var processIds = businessProcesses.Select(row => row.Id).ToHashSet();
        var runProcesses = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.Status == DiscoveryStatusCompleted)
            .Select(run => run.BusinessProcessId)
            .Distinct()
            .ToListAsync(cancellationToken);
        // WithoutAnyRun subtracts the processes that have any run; 10 processes with runs for 7 of
        // them plus one unknown id gives 3.
        var anyRunProcesses = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Select(run => run.BusinessProcessId)
            .Distinct()
            .ToListAsync(cancellationToken);
        // Distinct ids, so a process with many object types counts once.
        var objectTypeProcesses = await dbContext.ObjectTypeDefinitions
            .AsNoTracking()
            .Select(definition => definition.BusinessProcessId)
            .Distinct()
            .ToListAsync(cancellationToken);

        return new AdoptionTelemetry
        {
            Total = businessProcesses.Count,
            WithIntentMap = businessProcesses.Count(row => row.HasIntentMap),
            WithReferencePeriod = businessProcesses.Count(row => row.HasReferencePeriod),
            WithCompletedRun = runProcesses.Count(processIds.Contains),
            WithoutAnyRun = businessProcesses.Count - anyRunProcesses.Count(processIds.Contains),
            WithObjectTypes = objectTypeProcesses.Count(processIds.Contains)
        };
    }

    private async Task<MonitoringAlertsTelemetry> GetMonitoringAlertsAsync(CancellationToken cancellationToken)
    {
        var alerts = await dbContext.ComparisonRuleAlerts
            .AsNoTracking()
            .Select(alert => new { alert.Severity, alert.Acknowledged })
            .ToListAsync(cancellationToken);

        // A severity list of "High", " High" and null gives {"High": 2, "unknown": 1}.
        return new MonitoringAlertsTelemetry
        {
            Total = alerts.Count,
            Acknowledged = alerts.Count(row => row.Acknowledged),
            BySeverity = CountBy(alerts, row => Normalize(row.Severity))
        };
    }
}
