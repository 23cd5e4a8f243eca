/*
 * Immutable records give the data shapes for agent run events; each names its run by Guid, and the
 * completed, failed and cancelled shapes also take a nullable parent run id.
 */
using System;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Payload shapes for agent run events.
/// </summary>
public sealed record AgentThinkingPayload(Guid RunId, int Iteration, string Summary, DateTime At);

/// <summary>
/// Status is a free string, and NarrativeSummary and Confidence may be null.
/// </summary>
public sealed record AgentRunCompletedPayload(
    Guid RunId,
    Guid? ParentRunId,
    string Status,
    string? NarrativeSummary,
    double? Confidence,
    int ArtifactsCount,
    int ProposedActionsCount,
    long DurationMs,
    DateTime CompletedAt);

public sealed record AgentRunFailedPayload(
    Guid RunId,
    Guid? ParentRunId,
    string Error,
    DateTime FailedAt);

/// <summary>
/// Reason is nullable, unlike Error in the failure shape.
/// </summary>
public sealed record AgentRunCancelledPayload(
    Guid RunId,
    Guid? ParentRunId,
    string? Reason,
    DateTime CancelledAt);

/// <summary>
/// Emitted when an agent requests a sub-agent.
/// </summary>
public sealed record AgentSubAgentRequestedPayload(
    Guid ParentRunId,
    Guid PendingRequestId,
    string SkillId,
    string Query,
    string SpawnReasoning,
    string? EffectivePolicy);
