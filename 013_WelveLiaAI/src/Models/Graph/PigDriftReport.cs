using WelveLia.AI.Models.Audit;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Models.Graph;

/// <summary>
/// Stores aggregated statistical bounds and deviation metrics for a process
/// definition across different mining runs to detect process drift.
/// </summary>
public class PigDriftReport : IHasCreatedAt
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Reports are keyed to the business process, not to a single process map.
    /// </summary>
    public Guid BusinessProcessId { get; set; }

    public BusinessProcess BusinessProcess { get; set; } = null!;

    /// <summary>
    /// True if this report represents the expected baseline of the process.
    /// </summary>
    public bool IsBaseline { get; set; }

    /// <summary>
    /// Calculate structural deviation (e.g. Jaccard distance between variant edge sets).
    /// </summary>
    public double StructuralDriftScore { get; set; }

    /// <summary>
    /// Calculate frequency deviation (e.g. stepwise frequency shifts).
    /// </summary>
    public double FrequencyDriftScore { get; set; }

    /// <summary>
    /// Calculate performance deviation (e.g. step average duration shifts).
    /// </summary>
    public double PerformanceDriftScore { get; set; }

    /// <summary>
    /// Serialised details of specific drifts.
    /// </summary>
    public string? Details { get; set; }

    /// <summary>
    /// Set to UTC when the object is built. The report has no run identifier, so this time alone
    /// places it among other runs.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
