namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Emitted at run start. <see cref="ParentRunId"/> / <see cref="Depth"/>
/// carry sub-agent linkage.
/// </summary>
public sealed record AgentRunStartedPayload(
    Guid RunId,
    Guid BusinessProcessId,
    string SkillId,
    string EntryPoint,
    string SubAgentPolicy,
    Guid? ParentRunId,
    int Depth,
    DateTime StartedAt);

/// <summary>
/// Live per-iteration token accounting, including cache read and write tokens.
/// </summary>
public sealed record AgentIterationPayload(
    Guid RunId,
    int Iteration,
    int LlmInputTokens,
    int LlmOutputTokens,
    int LlmCacheReadTokens,
    int LlmCacheWriteTokens,
    DateTime At);
