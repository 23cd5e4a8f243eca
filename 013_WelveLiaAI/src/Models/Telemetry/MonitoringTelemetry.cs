/*
 * Three count-only records describe monitoring dispatches, the alerts they raise and
 * scheduled-resume observability. Each offers a shared Empty instance with every count at zero and
 * every dictionary empty, and values are set through object initializers or with-expressions.
 */
using System.Collections.Generic;

namespace WelveLia.AI.Models.Telemetry;

/// <summary>
/// Counters for monitoring dispatches, bucketed by status, trigger, baseline
/// mode, notify policy, severity and source.
/// </summary>
public sealed record MonitoringTelemetry
{
    public static MonitoringTelemetry Empty { get; } = new();

    public int Total { get; init; }
    /// <summary>
    /// Each By dictionary maps a bucket label to its count and starts empty rather than null, so
    /// readers can enumerate it without a null check.
    /// </summary>
    public Dictionary<string, int> ByStatus { get; init; } = new();
    public Dictionary<string, int> ByTrigger { get; init; } = new();
    public Dictionary<string, int> ByBaselineMode { get; init; } = new();
    public Dictionary<string, int> ByNotify { get; init; } = new();
    public Dictionary<string, int> BySeverity { get; init; } = new();
    public Dictionary<string, int> BySource { get; init; } = new();
    public int WithError { get; init; }
    public Dictionary<string, int> ConditionFieldsByGroup { get; init; } = new();
    public int TotalConditions { get; init; }
}

/// <summary>Counters for monitoring alerts.</summary>
public sealed record MonitoringAlertsTelemetry
{
    public static MonitoringAlertsTelemetry Empty { get; } = new();

    public int Total { get; init; }
    public int Acknowledged { get; init; }
    /// <summary>
    /// As with the dispatch record, severity buckets start empty.
    /// </summary>
    public Dictionary<string, int> BySeverity { get; init; } = new();
}

/// <summary>Counters for monitoring observability (scheduled-resume telemetry).</summary>
public sealed record ObservabilityTelemetry
{
    public static ObservabilityTelemetry Empty { get; } = new();

    /// <summary>
    /// Mode labels map to counts the same way as the other dictionary counters.
    /// </summary>
    public Dictionary<string, int> ByMode { get; init; } = new();
    public int WithResumeScheduled { get; init; }
    public int WithReason { get; init; }
}
