namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// A/block indicating a tool was called — visible in the chat UI during and after streaming.
/// Enables the operator to see exactly what data the model retrieved.
/// </summary>
public sealed record ToolCallBlock : AiBlock
{
    /// <summary>Tool call identifier from the LLM response.</summary>
    public required string ToolCallId { get; init; }

    /// <summary>Name of the tool that was called.</summary>
    public required string ToolName { get; init; }

    /// <summary>Human-readable purpose, e.g. "Fetching comparison report…".</summary>
    public required string Purpose { get; init; }

    /// <summary>Completion status: started, succeeded, failed.</summary>
    public required string Status { get; init; }

    /// <summary>Brief summary of the tool result (counts, top items). Never includes all raw data.</summary>
    public string? ResultSummary { get; init; }

    /// <summary>Wall-clock duration in milliseconds, populated on completion.</summary>
    public long? DurationMs { get; init; }

    /// <summary>Extra values attached after the call, e.g. the applied "operation".</summary>
    public Dictionary<string, object?> Payload { get; init; } = new();
}
