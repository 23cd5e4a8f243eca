using WelveLia.AI.Persistence.Entities;
using System.Text.Json;

namespace WelveLia.AI.Models.Discovery;

/// <summary>
/// Persisted record of one Discovery Pipeline execution. Drives signal generation, value
/// assessment, and the "why this analysis" explanation in Process Detail UI.
/// </summary>
public class DiscoveryPipelineRun
{
    /// <summary>
    /// No initializer, unlike the learning-loop models, so a new run keeps Guid.Empty until code or
    /// the store assigns an Id.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>Owning business process.</summary>
    public Guid BusinessProcessId { get; set; }
    public Persistence.Entities.BusinessProcess? BusinessProcess { get; set; }

    /// <summary>Process name (denormalized for retention + UI filters; unique per tenant).</summary>
    public string? ProcessName { get; set; }

    /// <summary>User who clicked Start; NULL for system-trigger (CLI / auto-rerun).</summary>
    public Guid? TriggeredByUserId { get; set; }

    /// <summary>How the run was triggered (<see cref="DiscoveryTriggerSource"/>).</summary>
    public DiscoveryTriggerSource TriggerSource { get; set; }

    /// <summary>Data source key, e.g. <c>push:operator</c> or <c>chat:attachment</c>.</summary>
    public string? DataSourceType { get; set; }

    /// <summary>
    /// Required free-form string rather than an enum; any value is accepted, so writers and filters
    /// must agree on the exact spelling.
    /// </summary>
    public required string Status { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object was constructed; set it explicitly if the run actually
    /// starts later.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public long? DurationMs { get; set; }

    /// <summary>
    /// JsonDocument is IDisposable, so whoever replaces this value owns disposing the previous
    /// document.
    /// </summary>
    public JsonDocument? ModuleResults { get; set; }
    public int SignalCount { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// These JSON payloads are plain strings that nothing here parses or validates; readers must
    /// expect null.
    /// </summary>
    public string? EnrichedDfgJson { get; set; }
    public string? PerformanceResultsJson { get; set; }
    public string? CompletenessReportJson { get; set; }
    /// <summary>Observed-span start (UTC) determined before DFG row filtering. Null when ingestion-side mining produced zero rows.</summary>
    public DateTime? DataSpanStartUtc { get; set; }
    /// <summary>Observed-span end (UTC) determined before DFG row filtering.</summary>
    public DateTime? DataSpanEndUtc { get; set; }

    /// <summary>Linked PIG model built by PigGraphModuleResult.</summary>
    public Guid? PigProcessMapId { get; set; }

    /// <summary>Spectrum 5 value assessment JSON (artifacts, issues, verdict).</summary>
    public string? ValueResultsJson { get; set; }

    /// <summary>Spectrum 5 KPI computation results JSON.</summary>
    public string? KpiResultsJson { get; set; }

    public string? CaseRiskJson { get; set; }
    public string? BacktestReportJson { get; set; }
    public string? ForwardForecastJson { get; set; }
    public string? StableLayoutModelJson { get; set; }
}
