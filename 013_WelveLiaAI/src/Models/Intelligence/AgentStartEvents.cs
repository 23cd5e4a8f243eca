/*
 * Records for sub-agent lifecycle event payloads; each links a parent run to a child run by id and
 * covers start, completion, failure or cancellation.
 */
using System;

namespace WelveLia.AI.Models.Intelligence;

public sealed record AgentSubAgentStartedPayload(
    Guid ParentRunId,
    Guid ChildRunId,
    string SkillId,
    string Query,
    int Depth,
    DateTime StartedAt);

/// <summary>
/// Confidence is nullable, so a completion can carry no confidence score.
/// </summary>
public sealed record AgentSubAgentCompletedPayload(
    Guid ParentRunId,
    Guid ChildRunId,
    string Status,
    string NarrativeSummary,
    double? Confidence,
    long DurationMs);

public sealed record AgentSubAgentFailedPayload(
    Guid ParentRunId,
    Guid ChildRunId,
    string Error);

public sealed record AgentSubAgentCancelledPayload(
    Guid ParentRunId,
    Guid ChildRunId,
    string Reason);
