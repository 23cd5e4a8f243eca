namespace WelveLia.AI.Models.Telemetry;

/// <summary>
/// Privacy-safe, aggregate-only telemetry for Business Process Insights. Carries only counts keyed by
/// stable definition codes (never any title/summary/evidence and no customer/tenant/user identifier).
/// A default-constructed instance starts with empty count maps.
/// </summary>
public sealed record InsightsTelemetry
{
    /// <summary>
    /// Total is set on its own, and nothing here ties it to the sum of any count map. Each default
    /// instance gets fresh maps, but a with-copy keeps its source's dictionary instances, so adding
    /// to a copy's map also changes the source, Empty included.
    /// </summary>
    public int Total { get; init; }
    /// <summary>Counts per insight category code.</summary>
    public Dictionary<string, int> ByCategory { get; init; } = new();
    /// <summary>Counts per insight severity code.</summary>
    public Dictionary<string, int> BySeverity { get; init; } = new();
    /// <summary>Counts per insight surface code.</summary>
    public Dictionary<string, int> BySurface { get; init; } = new();
    /// <summary>Counts per insight source code.</summary>
    public Dictionary<string, int> BySource { get; init; } = new();
    /// <summary>Counts per insight status code.</summary>
    public Dictionary<string, int> ByStatus { get; init; } = new();
    /// <summary>Rows in the dismissed state.</summary>
    public int Dismissed { get; init; }
    /// <summary>Evidence-grounded insights (not a raw evidence-row count).</summary>
    public int Grounded { get; init; }
    /// <summary>Counts per insight occurrence code.</summary>
    public Dictionary<string, int> ByOccurrence { get; init; } = new();
    /// <summary>Counts per insight confidence bucket code.</summary>
    public Dictionary<string, int> ByConfidenceBucket { get; init; } = new();
    /// <summary>Distinct process maps carrying at least one active insight (a count, never an id).</summary>
    public int DistinctProcessMapsWithActive { get; init; }

    /// <summary>
    /// Shared instance with zero totals and empty count maps.
    /// </summary>
    public static InsightsTelemetry Empty { get; } = new();
}
