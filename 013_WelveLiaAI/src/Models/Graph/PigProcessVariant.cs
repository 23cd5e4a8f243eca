using WelveLia.AI.Models.Graph.Dto;
namespace WelveLia.AI.Models.Graph;

/// <summary>
/// One distinct execution sequence (variant / trace shape) of a process map, aggregated
/// over the analyzed cases. Neutral across surfaces; per-case adherence lives in <see cref="ConformanceResult"/>.
/// </summary>
public class PigProcessVariant
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ProcessMapId { get; set; }

    /// <summary>
    /// Canonical sequence key (step names joined by ">") used for grouping/dedup.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable path (step names joined by " -> ").
    /// </summary>
    public string StepSequence { get; set; } = string.Empty;

    /// <summary>
    /// Cases that share one Fingerprint are counted here. For example, steps Receive and Approve
    /// give the key "Receive&gt;Approve" and the display path "Receive -&gt; Approve".
    /// </summary>
    public int CaseCount { get; set; }

    public bool IsGoldenPath { get; set; }

    public TimeSpan AvgDuration { get; set; }

    public PigProcessMap ProcessMap { get; set; } = null!;
}
