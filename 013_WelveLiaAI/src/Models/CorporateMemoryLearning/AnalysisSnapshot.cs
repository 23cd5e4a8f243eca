namespace WelveLia.AI.Models.CorporateMemoryLearning;

/// <summary>
/// Point-in-time snapshot of key metrics for trend analysis. Captured after each
/// analysis; compared with the previous snapshot by <c>AnalysisHistoryService</c>
/// to detect shifts ("conformance dropped 5%").
/// </summary>
public class AnalysisSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string ProcessName { get; set; }
    /// <summary>
    /// No defaults, so an unset period bound stays DateTime.MinValue and would distort period
    /// comparisons.
    /// </summary>
    public DateTime DataPeriodFrom { get; set; }
    public DateTime DataPeriodTo { get; set; }
    /// <summary>
    /// AnalyzedAt and CreatedAt both default to construction time and match unless one is set
    /// explicitly.
    /// </summary>
    public DateTime AnalyzedAt { get; set; } = DateTime.UtcNow;
    public string? DataSourceType { get; set; }

    /// <summary>SHA256 hash of the process activity list — stable for the same process definition.</summary>
    public string? ActivitySetHash { get; set; }

    public int? TotalCases { get; set; }
    public int? TotalVariants { get; set; }
    public double? ConformanceFitness { get; set; }
    public TimeSpan? MedianCycleTime { get; set; }
    public TimeSpan? P95CycleTime { get; set; }

    /// <summary>Cosine distance between process variant distributions vs the prior period —
    /// higher means larger structural shift. Null when no prior snapshot exists.</summary>
    public double? DriftDistance { get; set; }

    /// <summary>FK to <c>ProcessGraphVersion</c> (PIG v2). Optional: it may be null.</summary>
    public Guid? PigGraphVersionId { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new snapshot never has null Bottlenecks.
    /// </summary>
    public List<SnapshotBottleneck> Bottlenecks { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
