using System;
using System.Collections.Generic;
using WelveLia.AI.Services.Intelligence.Skills;
using WelveLia.AI.Services.ProcessDescriptions;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Contextual payload provided to the intelligence service for every request.
/// </summary>
public sealed class IntelligenceContext
{
    /// <summary>
    /// Required, together with ProjectState: an object initializer that omits either will not
    /// compile.
    /// </summary>
    public required string UserId { get; init; }
    public string? AdaptivePromptFragment { get; init; }
    public string? UserRole { get; init; }
    public string? PageId { get; init; }
    public string? UiCulture { get; init; }

    /// <summary>The most recent discussed entity (extracted via LLM).</summary>
    public EntityContext? EntityContext { get; init; }

    /// <summary>
    /// Resolved interaction target and conversational role for the current
    /// request.
    /// </summary>
    public WelveLia.AI.Models.Interaction.AiInteractionContext? Interaction { get; init; }

    /// <summary>
    /// Lightweight cross-page memory of the most recently selected process map.
    /// </summary>
    public MapContextSummary? MapContext { get; init; }

    /// <summary>
    /// Required, unlike the other state members, which may be null or fall back to empty lists.
    /// </summary>
    public required SkillContext ProjectState { get; init; }

    /// <summary>Compact visible-map summaries for selected/open map-panel prompts.</summary>
    public IReadOnlyList<ProcessModelOverview> SelectedMapOverviews { get; init; } = [];

    /// <summary>Global process journey stage.</summary>
    public WelveLia.AI.Services.Intelligence.Skills.JourneyStage GlobalStage { get; init; }

    /// <summary>
    /// Page-isolated memory context holding summaries and working memory for the
    /// current pipeline.
    /// </summary>
    public WelveLia.AI.Models.Memory.HierarchicalMemory.PipelineMemoryContext? MemoryContext { get; init; }

    public string? ActiveProcessName { get; init; }

    /// <summary>
    /// Shape-only snapshot of the live process graph.
    /// </summary>
    public GraphSnapshot? GraphSnapshot { get; init; }

    /// <summary>
    /// Quality signal of the most recently discovered model, or
    /// <see langword="null"/> when none applies.
    /// </summary>
    public WelveLia.AI.Models.Discovery.DiscoveredModelQuality? DiscoveredModelQuality { get; init; }

    /// <summary>
    /// Current Graph Copilot right-pane field state.
    /// </summary>
    public WelveLia.AI.Services.Intelligence.GraphCopilot.GraphFieldContext? GraphFieldContext {
        get;
        init;
    }

    /// <summary>
    /// Lightweight shape-only snapshot per tracked process (map id, name, stage,
    /// last analyzed timestamp, drift, critical anomaly count).
    /// </summary>
    public IReadOnlyList<ProcessSnapshot> ProcessPortfolio { get; init; } = [];

    /// <summary>
    /// Attachments uploaded with the current turn. Empty when the request
    /// carries no attachments.
    /// </summary>
    public IReadOnlyList<Guid> AttachmentIds { get; init; } = [];

    /// <summary>
    /// Skills the agent may plan against on the current turn.
    /// </summary>
    public IReadOnlyList<IntelligenceSkill> AvailableSkills { get; init; }
        = Array.Empty<IntelligenceSkill>();

    /// <summary>
    /// One inner list per chain. Defaults to empty so consumers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> SelectedChains { get; init; } = [];

    public IReadOnlyList<string> ActiveProcessActivities { get; init; } = [];
}

/// <summary>
/// A record, so two snapshots with the same member values compare equal.
/// </summary>
public sealed record ProcessSnapshot
{
    public required string ProcessName { get; init; }
    public Guid? MapId { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's zero value rather than null.
    /// </summary>
    public ProcessStage Stage { get; init; }
    /// <summary>
    /// Null when unset, which a default DateTime would not show.
    /// </summary>
    public DateTime? LastAnalyzedAt { get; init; }
    /// <summary>
    /// Null means there is no score, which is distinct from a score of zero.
    /// </summary>
    public double? DriftScore { get; init; }
    /// <summary>
    /// Defaults to 0 when unset, so zero cannot tell no anomalies from a count that was never set.
    /// </summary>
    public int CriticalAnomalyCount { get; init; }
    public int AnalysisRunCount { get; init; }
}
