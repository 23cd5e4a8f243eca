/*
 * Builds per-business-process telemetry by loading processes, discovery runs, insights, insight
 * feedback, comparison rules and alerts as small projections, then joining them in memory. An
 * insight reaches a process only through its process map: a discovery run that recorded a map id
 * ties that map to the run's process. Feedback follows the same chain through its insight id.
 * GetPerProcessAsync groups each data set by process id and passes the dictionaries to
 * BuildBusinessProcessTelemetry, which counts one process at a time.
 */
using WelveLia.AI.Persistence.Entities;

using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.Telemetry;

/// <summary>
/// Provides per-business-process telemetry spanning the full PIG pipeline:
/// discovery runs → process maps → PIG insights → insight feedback
/// → comparison rules and alerts.
/// </summary>
public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    /// <summary>
    /// Issues one database query per data set and joins all rows in memory, so the cost grows with
    /// the total row counts.
    /// </summary>
    private async Task<IReadOnlyList<BusinessProcessTelemetry>> GetPerProcessAsync(CancellationToken cancellationToken)
    {
        var businessProcesses = await dbContext.BusinessProcesses
            .AsNoTracking()
            .Select(process => new { process.Id, process.Observability })
            .ToListAsync(cancellationToken);

        // With no processes there is nothing to report, so the remaining queries are skipped.
        if (businessProcesses.Count == 0)
        {
            return [];
        }

        // Distinct collapses repeated runs that recorded the same map for the same process into
        // one pair.
        var mapPairs = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.PigProcessMapId != null)
            .Select(run => new { MapId = run.PigProcessMapId!.Value, run.BusinessProcessId })
            .Distinct()
            .ToListAsync(cancellationToken);

        // If runs of several processes recorded the same map, First keeps just one of them, and no
        // ordering decides which; each map therefore counts under a single process.
        var mapToBusinessProcess = mapPairs
            .GroupBy(pair => pair.MapId)
            .ToDictionary(group => group.Key, group => group.First().BusinessProcessId);

        var insights = await dbContext.PigInsights
            .AsNoTracking()
            .Select(insight => new { insight.Id, insight.ProcessMapId, insight.IsDismissed, insight.Status })
            .ToListAsync(cancellationToken);

        // Insights whose map no run recorded are left out here, so they are counted under no
        // process.
        var insightToBusinessProcess = insights
            .Where(insight => mapToBusinessProcess.ContainsKey(insight.ProcessMapId))
            .ToDictionary(insight => insight.Id, insight => mapToBusinessProcess[insight.ProcessMapId]);

        var feedbacks = await dbContext.InsightFeedbacks
            .AsNoTracking()
            .Select(feedback => new { feedback.InsightId, feedback.Feedback })
            .ToListAsync(cancellationToken);

        // Runs are loaded again without the map filter, because run counts include runs that
        // produced no map.
        var runs = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Select(run => new { run.BusinessProcessId, run.Status })
            .ToListAsync(cancellationToken);

        var ruleIds = await dbContext.ComparisonRules
            .AsNoTracking()
            .Select(rule => rule.BusinessProcessId)
            .ToListAsync(cancellationToken);
        // Counts rules per process, e.g. ids [A, A, B] give {A: 2, B: 1}.
        var rulesByBusinessProcess = ruleIds
            .GroupBy(id => id)
            .ToDictionary(group => group.Key, group => group.Count());

        var alertIds = await dbContext.ComparisonRuleAlerts
            .AsNoTracking()
            .Select(alert => alert.BusinessProcessId)
            .ToListAsync(cancellationToken);
        var alertsByBusinessProcess = alertIds
            .GroupBy(id => id)
            .ToDictionary(group => group.Key, group => group.Count());

        var insightsByBusinessProcess = insights
            .Where(insight => insightToBusinessProcess.ContainsKey(insight.Id))
            .GroupBy(insight => insightToBusinessProcess[insight.Id])
            .ToDictionary(group => group.Key, group => group.ToList());

        // Feedback on an insight that has no process mapping is dropped, as in the insight
        // grouping above.
        var feedbackByBusinessProcess = feedbacks
            .Where(feedback => insightToBusinessProcess.ContainsKey(feedback.InsightId))
            .GroupBy(feedback => insightToBusinessProcess[feedback.InsightId])
            .ToDictionary(group => group.Key, group => group.ToList());

        var runsByBusinessProcess = runs
            .GroupBy(run => run.BusinessProcessId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Every loaded process gets an entry, even one with no insights, runs, rules or alerts.
        return
        [
            .. businessProcesses.Select(process => BuildBusinessProcessTelemetry(
                process.Id,
                process.Observability,
                insightsByBusinessProcess,
                feedbackByBusinessProcess,
                insightToBusinessProcess,
                runsByBusinessProcess,
                rulesByBusinessProcess,
                alertsByBusinessProcess))
        ];
    }
}

public sealed partial class ProcessMiningTelemetryProvider
{
    /// <summary>
    /// One process's counts. The rows are the anonymous projections above, read through dynamic;
    /// the process id goes out only as a SHA-256 hash.
    /// </summary>
    private static BusinessProcessTelemetry BuildBusinessProcessTelemetry<TInsight, TFeedback, TRun>(
        Guid id, string? observability,
        Dictionary<Guid, List<TInsight>> insights, Dictionary<Guid, List<TFeedback>> feedback,
        Dictionary<Guid, Guid> insightToBusinessProcess, Dictionary<Guid, List<TRun>> runs,
        Dictionary<Guid, int> rules, Dictionary<Guid, int> alerts)
    {
        // Members are read through dynamic and resolved at run time, so renaming a projected
        // property fails only when this code runs, not at compile time.
        var processInsights = insights.GetValueOrDefault(id)?.Select(row => (dynamic)row!).ToList() ?? [];
        var processFeedback = feedback.GetValueOrDefault(id)?.Select(row => (FeedbackType)((dynamic)row!).Feedback).ToList() ?? [];
        var processRuns = runs.GetValueOrDefault(id)?.Select(row => (string)((dynamic)row!).Status).ToList() ?? [];
        // IdHash is the SHA-256 of the Guid's 16 bytes, written as 64 uppercase hex characters.
        // InsightsActive matches the status text "Active" exactly, and RunsCompleted compares each
        // run status with DiscoveryStatusCompleted.
        return new BusinessProcessTelemetry
        {
            IdHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(id.ToByteArray())),
            Observability = Normalize(observability),
            InsightsTotal = processInsights.Count,
            InsightsActive = processInsights.Count(row => (string)row.Status == "Active"),
            InsightsDismissed = processInsights.Count(row => (bool)row.IsDismissed),
            FeedbackTotal = processFeedback.Count,
            FeedbackUseful = processFeedback.Count(type => type == FeedbackType.Useful),
            FeedbackNotRelevant = processFeedback.Count(type => type == FeedbackType.NotRelevant),
            MonitoringRules = rules.GetValueOrDefault(id),
            Alerts = alerts.GetValueOrDefault(id),
            RunsTotal = processRuns.Count,
            RunsCompleted = processRuns.Count(status => status == DiscoveryStatusCompleted)
        };
    }
}
