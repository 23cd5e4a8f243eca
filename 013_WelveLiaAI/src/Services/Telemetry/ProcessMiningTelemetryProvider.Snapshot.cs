/*
 * Assembles one process-mining telemetry snapshot from nine sections, each run through SafeAsync
 * with its own empty fallback value and a section label. The discovery section reads projected
 * pipeline-run rows once and derives all of its figures in memory: counts by status, trigger
 * source and data source type, duration percentiles, and signal totals.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.Telemetry;

public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    /// <summary>Aggregated service/app telemetry across every source.</summary>
    public async Task<ProcessMiningTelemetry> GetAsync(CancellationToken cancellationToken)
    {
        // Sections are awaited one after another, never overlapping, since an EF Core DbContext
        // allows only one operation at a time and discovery queries dbContext. A failing section
        // yields its empty value, so the snapshot is still returned.
        var data = new ProcessMiningTelemetry
        {
            Insights = await SafeAsync(() => GetInsightsAsync(cancellationToken), InsightsTelemetry.Empty, "insights"),
            InsightFeedback = await SafeAsync(() => GetInsightFeedbackAsync(cancellationToken), InsightFeedbackTelemetry.Empty, "insight_feedback"),
            Monitoring = await SafeAsync(() => GetMonitoringAsync(cancellationToken), MonitoringTelemetry.Empty, "monitoring"),
            MonitoringAlerts = await SafeAsync(() => GetMonitoringAlertsAsync(cancellationToken), MonitoringAlertsTelemetry.Empty, "monitoring_alerts"),
            Observability = await SafeAsync(() => GetObservabilityAsync(cancellationToken), ObservabilityTelemetry.Empty, "observability"),
            Adoption = await SafeAsync(() => GetAdoptionAsync(cancellationToken), AdoptionTelemetry.Empty, "adoption"),
            Discovery = await SafeAsync(() => GetDiscoveryAsync(cancellationToken), DiscoveryTelemetry.Empty, "discovery"),
            PerProcess = await SafeAsync(() => GetPerProcessAsync(cancellationToken), [], "per_process"),
            Predictive = await SafeAsync(() => GetPredictiveAsync(cancellationToken), PredictiveTelemetry.Empty, "predictive"),
        };

        // Any section that fell back still appears here with its empty value, so callers always
        // get a fully populated object.
        return data;
    }

    /// <summary>
    /// Aggregation happens client-side after a single query, so every pipeline run is loaded into
    /// memory on each call.
    /// </summary>
    private async Task<DiscoveryTelemetry> GetDiscoveryAsync(CancellationToken cancellationToken)
    {
        // Projecting only the five needed columns and using AsNoTracking keeps the load light, and
        // no entities are attached to the shared context.
        var rows = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Select(run => new
            {
                run.Status,
                run.TriggerSource,
                run.DataSourceType,
                run.DurationMs,
                run.SignalCount,
            })
            .ToListAsync(cancellationToken);

        // Durations that were never recorded (a null DurationMs) are excluded rather
        // than folded in as 0.
        var durations = rows
            .Where(r => r.DurationMs is not null)
            .Select(r => r.DurationMs!.Value)
            .OrderBy(x => x)
            .ToList();

        // Total counts every row, including runs with no duration, while the percentiles see only
        // the sorted recorded durations. Each SignalCount is cast to long before summing so large
        // totals do not overflow int. AvgSignals is guarded because Average throws on an empty
        // sequence; for signal counts 4, 6 and 11, TotalSignals is 21 and AvgSignals is 7.
        return new DiscoveryTelemetry
        {
            Total = rows.Count,
            ByStatus = CountBy(rows, r => r.Status),
            ByTriggerSource = CountBy(rows, r => r.TriggerSource.ToString()),
            ByDataSourceType = CountBy(rows, r => r.DataSourceType),

            DurationP50Ms = Percentile(durations, 50),
            DurationP95Ms = Percentile(durations, 95),

            TotalSignals = rows.Sum(r => (long)r.SignalCount),
            AvgSignals = rows.Count == 0 ? 0 : rows.Average(r => r.SignalCount),
        };
    }
}
