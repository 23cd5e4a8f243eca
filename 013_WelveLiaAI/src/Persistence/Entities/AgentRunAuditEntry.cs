namespace WelveLia.AI.Persistence.Entities;

/// Append-only aggregated audit record of an agent run.
public sealed class AgentRunAuditEntry
{
    public Guid Id { get; init; }
    public Guid AgentSessionId { get; init; }
    /// <summary>
    /// Sequence orders entries within one AgentSessionId. Every property is init-only, so an entry
    /// cannot be changed once constructed.
    /// </summary>
    public int Sequence { get; init; }
    public DateTime Timestamp { get; init; }

    /// One of: 'tool_call', 'llm_call', 'policy_event'.
    public required string EntryType { get; init; }
    public string? ToolName { get; init; }
    public string? ModelId { get; init; }
    public string? Provider { get; init; }
    public string? PayloadJson { get; init; }
}
