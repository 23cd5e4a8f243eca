namespace WelveLia.AI.Persistence.Entities;

/// Aggregated record of an agent run. A session is finalized only after the run completes.
public sealed class AgentSessionRecord
{
    /// <summary>
    /// Identity and origin fields are init-only. Status, outcome, timing, token counters and model
    /// fields are settable, so the session can be updated as the run progresses.
    /// </summary>
    public Guid Id { get; init; }
    public required string AgentId { get; init; }
    public required Guid BusinessProcessId { get; init; }
    public required Guid ActorUserId { get; init; }

    /// One of: 'ui', 'chat', 'cli', 'mcp', 'sub'.
    public required string EntryPoint { get; init; }
    /// <summary>
    /// Depth is a plain int with no default, so it is 0 unless a nesting level is assigned.
    /// </summary>
    public Guid? ParentSessionId { get; init; }
    public int Depth { get; init; }
    public string? IdempotencyToken { get; init; }

    /// One of: 'running', 'completed', 'error', 'cancelled'.
    public required string Status { get; set; }
    public string? SessionJson { get; set; }
    public string? FinalText { get; set; }
    public string? Error { get; set; }

    public DateTime StartedAt { get; init; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public long? DurationMs { get; set; }

    public int LlmInputTokens { get; set; }
    public int LlmOutputTokens { get; set; }
    public int LlmCacheReadTokens { get; set; }
    public int LlmCacheWriteTokens { get; set; }
    public int IterationsCount { get; set; }
    public int ToolCallsCount { get; set; }

    public string? ModelId { get; set; }
    public string? ModelProvider { get; set; }
    public string? ModelVersion { get; set; }
    public string? InstructionsHash { get; set; }
    public double? ConfidenceScore { get; set; }
}
