using WelveLia.AI.Models.Audit;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Models.Graph;

/// <summary>
/// Historical stateful insight / diagnostic for a process or pig directive.
/// </summary>
public class PigInsight
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The pipeline run that last updated this insight.
    /// </summary>
    public Guid ProcessMapId { get; set; }
    /// <summary>
    /// A repeat finding upserts into the same row, so this holds only the latest run. Earlier runs
    /// survive in PigInsightSnapshot.
    /// </summary>
    public Guid DiscoveryContextId { get; set; }

    /// <summary>
    /// Detection category: "ViolationPattern", "Anomaly", "Deviation", "Performance", "MissingTimestamp", etc.
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Originating surface/pipeline (e.g. "Process", "Operational", "Transaction").
    /// </summary>
    public string Surface { get; set; } = "Process";

    /// <summary>
    /// Severity: Critical, High, Medium, Low, Info.
    /// </summary>
    public string Severity { get; set; } = string.Empty;

    /// <summary>
    /// Short title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Detailed description of the issue.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Actionable recommendations.
    /// </summary>
    public string? Recommendations { get; set; }

    /// <summary>
    /// Optional ID of the related entity (e.g. Step ID, Event ID, or Case external ID).
    /// </summary>
    public string? RelatedEntityId { get; set; }

    /// <summary>
    /// Optional serialized evidence metadata (e.g. deviation sample criteria).
    /// </summary>
    public string? EvidenceJson { get; set; }

    /// <summary>
    /// Optional diagnostics confidence score (0.0 to 1.0).
    /// </summary>
    public double? Confidence { get; set; }

    /// <summary>
    /// Stable cross-run identifier: sha256(surface|category|business-key). Same
    /// finding across runs upserts into one row by this key.
    /// </summary>
    public string FindingKey { get; set; } = string.Empty;

    /// <summary>
    /// Free text that defaults to "Active". It is held apart from IsDismissed and
    /// SuppressedByRuleId, so changing one leaves the others as they were.
    /// </summary>
    public string Status { get; set; } = "Active";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// A new row starts with LastSeenAt equal to its creation time and OccurrenceCount at 1.
    /// Because runs upsert into one row, these fields carry the repeat history.
    /// </summary>
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
    public int OccurrenceCount { get; set; } = 1;
    public string Source { get; set; } = "Pipeline";

    public bool IsDismissed { get; set; }
    /// <summary>
    /// A finding can be suppressed without being dismissed, and dismissed without being suppressed.
    /// </summary>
    public Guid? SuppressedByRuleId { get; set; }

    public string? ProcessName { get; set; }

    public PigProcessMap ProcessMap { get; set; } = null!;
}

/// <summary>
/// A per-run copy of an insight's content. Later upserts on the insight leave what a past run
/// recorded unchanged.
/// </summary>
public class PigInsightSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so a snapshot can exist without a live insight row.
    /// </summary>
    public Guid? InsightId { get; set; }
    /// <summary>
    /// PigInsight has no business process id of its own, so the snapshot records it directly.
    /// </summary>
    public Guid BusinessProcessId { get; set; }
    public Guid ProcessMapId { get; set; }
    public Guid DiscoveryContextId { get; set; }
    public DateTime RunAt { get; set; } = DateTime.UtcNow;
    public string StatusAtRun { get; set; } = "Active";
    /// <summary>
    /// Defaults to 0, unlike the insight's 1, so it must be copied explicitly.
    /// </summary>
    public int OccurrenceCountAtRun { get; set; }

    /// <summary>
    /// The copied key still ties a snapshot to its finding across runs when InsightId is null.
    /// </summary>
    public string FindingKey { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Surface { get; set; } = "Process";
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? Recommendations { get; set; }
    public string? RelatedEntityId { get; set; }
    public string? EvidenceJson { get; set; }
    public double? Confidence { get; set; }

    public PigInsight Insight { get; set; } = null!;
}

/// <summary>Values of <see cref="PigInsight.Status"/>.</summary>
public static class InsightStatuses
{
    public const string Active = "Active";
    public const string Resolved = "Resolved";
}
