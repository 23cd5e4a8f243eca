namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Information about a tool invoked during an intelligence interaction.
/// </summary>
public sealed record ToolCallInfo
{
    /// <summary>
    /// Identifier of the tool call.
    /// </summary>
    public required string CallId { get; init; }

    /// <summary>
    /// Name of the invoked tool.
    /// </summary>
    public required string ToolName { get; init; }
}
