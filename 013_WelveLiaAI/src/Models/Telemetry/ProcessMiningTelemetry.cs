/*
 * Defines the immutable process-mining telemetry snapshot: a top-level record with a schema
 * version, one required section per area and a list of per-process count rows. Every member except
 * the version is required, so each must be set in the object initializer.
 */
using WelveLia.Mining;

namespace WelveLia.AI.Models.Telemetry;

public sealed record ProcessMiningTelemetry
{
    /// <summary>Snapshot schema version.</summary>
    public const int CurrentSchemaVersion = 4;
    /// <summary>
    /// Defaults to the current version, 4, when an initializer leaves it out; an explicitly set
    /// value is kept as given.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required InsightsTelemetry Insights { get; init; }
    public required InsightFeedbackTelemetry InsightFeedback { get; init; }
    public required MonitoringTelemetry Monitoring { get; init; }
    public required MonitoringAlertsTelemetry MonitoringAlerts { get; init; }
    public required ObservabilityTelemetry Observability { get; init; }
    public required AdoptionTelemetry Adoption { get; init; }
    public required DiscoveryTelemetry Discovery { get; init; }
    /// <summary>
    /// Per-process rows, each identified only by IdHash and carrying counts.
    /// </summary>
    public required IReadOnlyList<BusinessProcessTelemetry> PerProcess { get; init; }
    public required PredictiveTelemetry Predictive { get; init; }
}

public sealed record BusinessProcessTelemetry
{
    /// <summary>Hash of the process id — never the raw id or any name (privacy).</summary>
    public required string IdHash { get; init; }
    /// <summary>
    /// A plain string here, not the ObservabilityTelemetry section type used at the top level.
    /// </summary>
    public required string Observability { get; init; }
    /// <summary>
    /// Active and dismissed are separate counts; nothing here enforces that they sum to this total.
    /// </summary>
    public int InsightsTotal { get; init; }
    public int InsightsActive { get; init; }
    public int InsightsDismissed { get; init; }
    public int FeedbackTotal { get; init; }
    public int FeedbackUseful { get; init; }
    public int FeedbackNotRelevant { get; init; }
    public int MonitoringRules { get; init; }
    public int Alerts { get; init; }
    /// <summary>
    /// Likewise, nothing here ties RunsCompleted to RunsTotal.
    /// </summary>
    public int RunsTotal { get; init; }
    public int RunsCompleted { get; init; }
}
