namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Public projection of an agent run for observability surfaces. Scratchpad + Outcome are returned as
/// JSON-encoded strings.
/// </summary>
public sealed record AgentRunDetailsDto(
    Guid Id,
    Guid BusinessProcessId,
    Guid ActorUserId,
    string SkillId,
    string EntryPoint,
    string IdempotencyToken,
    Guid? ParentRunId,
    int Depth,
    string Status,
    string CurrentPhase,
    string? ScratchpadJson,
    string? OutcomeJson,
    string? Error,
    DateTime StartedAt,
    DateTime UpdatedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    int LlmInputTokens,
    int LlmOutputTokens,
    int LlmCacheReadTokens,
    int LlmCacheWriteTokens,
    int IterationsCount,
    int ToolCallsCount,
    // Provenance per-run columns (optional).
    string? ModelId = null,
    string? ModelProvider = null,
    string? ModelVersion = null,
    string? InstructionsHash = null,
    double? ConfidenceScore = null);
