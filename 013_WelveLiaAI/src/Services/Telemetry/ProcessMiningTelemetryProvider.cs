using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Data;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.Telemetry;

/// <summary>
/// Aggregates platform telemetry on demand. Observability, agentic adoption, insights, discovery,
/// monitoring, alerts and predictive growth are platform-wide; per-process telemetry adds the insight,
/// feedback, monitoring and run activity scoped to each Business Process.
/// </summary>
public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    public async Task<ProcessMiningTelemetry> GetTelemetryAsync(CancellationToken cancellationToken = default)
    {
        // Sections are awaited one at a time because an EF Core DbContext does not allow
        // concurrent queries on the same instance.
        return new ProcessMiningTelemetry
        {
            Insights = await GetInsightsAsync(cancellationToken),
            InsightFeedback = await GetFeedbackAsync(cancellationToken),
            Monitoring = await GetMonitoringAsync(cancellationToken),
            Alerts = await GetAlertsAsync(cancellationToken),
            Observability = await GetObservabilityAsync(cancellationToken),
            Adoption = await GetAdoptionAsync(cancellationToken),
            Discovery = await GetDiscoveryAsync(cancellationToken),
            BusinessProcesses = await GetPerProcessAsync(cancellationToken),
            Predictive = await GetPredictiveAsync(cancellationToken)
        };
    }

    private async Task<AdoptionTelemetry> GetAdoptionAsync(CancellationToken cancellationToken)
    {
        // Only the id and two flags are loaded, and the counts are taken in memory.
        var businessProcesses = await dbContext.BusinessProcesses
            .AsNoTracking()
            .Select(process => new
            {
                process.Id,
                HasIntentMap = process.IntentMapId != null,
                HasReferencePeriod = process.ReferencePeriodName != null
            })
            .ToListAsync(cancellationToken);

        // Run and object-type ids are checked against this set, so rows pointing at process ids
        // missing from BusinessProcesses are not counted.
        var processIds = businessProcesses.Select(row => row.Id).ToHashSet();
        // Distinct makes a process with several completed runs count once.
        var runProcesses = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.Status == DiscoveryStatusCompleted)
            .Select(run => run.BusinessProcessId)
            .Distinct()
            .ToListAsync(cancellationToken);
        // This takes runs of every status, so a process whose only run did not complete still
        // counts as having a run.
        var anyRunProcesses = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Select(run => run.BusinessProcessId)
            .Distinct()
            .ToListAsync(cancellationToken);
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

    private async Task<MonitoringAlertsTelemetry> GetAlertsAsync(CancellationToken cancellationToken)
    {
        var alerts = await dbContext.ComparisonRuleAlerts
            .AsNoTracking()
            .Select(alert => new { alert.Severity, alert.Acknowledged })
            .ToListAsync(cancellationToken);

        return new MonitoringAlertsTelemetry
        {
            Total = alerts.Count,
            Acknowledged = alerts.Count(row => row.Acknowledged),
            BySeverity = CountBy(alerts, row => Normalize(row.Severity))
        };
    }
}
