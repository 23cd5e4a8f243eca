using WelveLia.AI.Models.Audit;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Models.Graph;

/// <summary>
/// Holds the graphs and meta-data for mining results (e.g. activity flows, step occurrences).
/// </summary>
public class PigProcessMap
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The business process this graph belongs to.
    /// </summary>
    public Guid BusinessProcessId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// A new map starts at version 1 with no parent. A later version links its predecessor through
    /// ParentVersionId.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Linked parent/prior version, if any.
    /// </summary>
    public Guid? ParentVersionId { get; set; }
    public PigProcessMap? ParentVersion { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Starts as an empty list, so the collection is never null on a new map.
    /// </summary>
    public List<PigProcessStep> Steps { get; set; } = [];
}

/// <summary>
/// Represents an orchestration step (discovered, defined, or linked to a historical event).
/// </summary>
public class PigProcessStep
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ProcessMapId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Order is held twice, here and in the NextStep link. Changing one does not update the other.
    /// </summary>
    public int StepOrder { get; set; }

    public TimeSpan AvgDuration { get; set; }

    public Guid? NextStepId { get; set; }
    public PigProcessStep? NextStep { get; set; }

    /// <summary>
    /// Optional link to an original map node identifier if matching found in SPM map shape.
    /// </summary>
    public Guid? LinkedMapNodeId { get; set; }

    /// <summary>
    /// Dialect-neutral match confidence (0..1) when linked from a process map action.
    /// </summary>
    public double? MatchConfidence { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public PigProcessMap ProcessMap { get; set; } = null!;

    public List<PigBusinessRule> Rules { get; set; } = [];

    /// <summary>
    /// A single optional reference, so a step has at most one SLA definition.
    /// </summary>
    public PigSLADefinition? SlaDefinition { get; set; }
}
