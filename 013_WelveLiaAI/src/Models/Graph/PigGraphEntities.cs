using WelveLia.AI.Models.Graph.Enums;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Models.Graph;

/// <summary>Pig graph: a person, role or team that performs steps.</summary>
public class PigActor
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ActorType ActorType { get; set; }
}

/// <summary>Pig graph: a business rule attached to a step.</summary>
public class PigBusinessRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcessStepId { get; set; }
    public PigProcessStep ProcessStep { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string Expression { get; set; } = string.Empty;
    public RuleType RuleType { get; set; }
}

/// <summary>Pig graph: one process instance.</summary>
public class PigCase
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CaseExternalId { get; set; } = string.Empty;
    public CaseStatus Status { get; set; }
    public Guid ProcessMapId { get; set; }
    public PigProcessMap ProcessMap { get; set; } = null!;
    public Guid? ProcessVariantId { get; set; }
    public PigProcessVariant? ProcessVariant { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>Not stored; null while the case is open.</summary>
    public TimeSpan? Duration => CompletedAt - StartedAt;
}

/// <summary>Pig graph: an anomaly detected on a process map.</summary>
public class PigAnomaly
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcessMapId { get; set; }
    public PigProcessMap ProcessMap { get; set; } = null!;
    public string Type { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string AffectedEntity { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Pig graph: an action the AI proposes; executed after review or by tier.</summary>
public class PigActionRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcessMapId { get; set; }
    public PigProcessMap ProcessMap { get; set; } = null!;
    public Guid DiscoveryContextId { get; set; }
    public Guid? RelatedInsightId { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public string ParametersJson { get; set; } = "{}";
    public string Reasoning { get; set; } = string.Empty;
    public string? ResultMessage { get; set; }
    public string? ReviewedBy { get; set; }
    public string? IdempotencyKey { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExecutedAt { get; set; }
}

public enum SuppressionAction { Hide, LowerSeverity, RestoreBaseline }
public enum RuleSource { User, AiGenerated }
public enum RuleStatus { Active, Paused, Rejected, Archived }

/// <summary>Hides or downgrades matching insights of one business process.</summary>
public class InsightSuppressionRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessProcessId { get; set; }
    public BusinessProcess BusinessProcess { get; set; } = null!;
    public string? FindingKey { get; set; }
    public string? Category { get; set; }
    public string? RelatedEntityId { get; set; }
    public SuppressionAction Action { get; set; }
    public CorporateMemoryLearning.DismissReason Reason { get; set; }
    public RuleSource Source { get; set; }
    public RuleStatus Status { get; set; }
    public Guid OwnerUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public int TimesApplied { get; set; }
}

/// <summary>A webhook, e-mail or chat channel that alerts of one business process go to.</summary>
public class NotificationChannel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessProcessId { get; set; }
    public BusinessProcess BusinessProcess { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string ChannelType { get; set; } = string.Empty;
    public string ConfigJson { get; set; } = "{}";
    public bool IsActive { get; set; } = true;
    public Guid OwnerUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
