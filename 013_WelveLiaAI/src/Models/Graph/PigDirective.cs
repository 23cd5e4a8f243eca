/*
 * Entity models for directives tied to a business process, and for records of their evaluations. A
 * directive names the signal it reacts to. Depending on its tier, it carries structured conditions
 * or a semantic prompt, plus an action type with optional JSON config. Each execution row links
 * back to one directive by identifier. It records whether that evaluation triggered, and for which
 * discovery context.
 */
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Models.Graph;

public enum DirectiveTier
{
    Tier1_Structured,
    Tier2_Semantic
}

public enum DirectiveStatus
{
    Proposed,
    Active,
    Muted,
    Archived,
    Paused
}

public enum DirectiveSource
{
    Personal,
    SharedWithTeam,
    AiGenerated
}

public class PigDirective : IAuditableEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid BusinessProcessId { get; set; }
    /// <summary>
    /// The null! default only silences nullable warnings; the property stays null until assigned.
    /// </summary>
    public BusinessProcess BusinessProcess { get; set; } = null!;

    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public DirectiveTier Tier { get; set; }
    public string ReactsToSignal { get; set; } = string.Empty;
    public string? ConditionsJson { get; set; }
    public string? SemanticPrompt { get; set; }

    /// <summary>
    /// Defaults to the "Log" action when no other type is assigned.
    /// </summary>
    public string ActionType { get; set; } = "Log";
    public string? ActionConfigJson { get; set; }

    /// <summary>
    /// New instances start Proposed with Personal source.
    /// </summary>
    public DirectiveStatus Status { get; set; } = DirectiveStatus.Proposed;
    public DirectiveSource Source { get; set; } = DirectiveSource.Personal;

    public string? SourceConversationId { get; set; }

    public int TimesEvaluated { get; set; }
    public int TimesTriggered { get; set; }
    public DateTime? LastTriggeredAt { get; set; }
    public bool PromotionAttempted { get; set; }

    public Guid OwnerUserId { get; set; }
    public Guid? UpdatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class PigDirectiveExecution
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DirectiveId { get; set; }
    public DateTime EvaluatedAt { get; set; } = DateTime.UtcNow;
    public Guid DiscoveryContextId { get; set; }
    public bool Triggered { get; set; }
    public string? Reasoning { get; set; }
    public string? ActionResult { get; set; }

    public PigDirective Directive { get; set; } = null!;
}
