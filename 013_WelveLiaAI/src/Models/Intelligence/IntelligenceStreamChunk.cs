using WelveLia.Application.DTOs.Intelligence;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Discriminated union for streamed intelligence chunks.
/// </summary>
public sealed record IntelligenceStreamChunk
{
    /// <summary>
    /// Type of chunk in the stream.
    /// </summary>
    public required IntelligenceStreamType Type { get; init; }

    /// <summary>
    /// Partial text content (present when Type is TextDelta).
    /// </summary>
    public string? TextDelta { get; init; }

    /// <summary>
    /// Final complete response (present when Type is Completed).
    /// </summary>
    public IntelligenceResponse? FinalResponse { get; init; }

    /// <summary>
    /// Tool call information (present when Type is ToolCallStarted).
    /// </summary>
    public ToolCallInfo? ToolCall { get; init; }

    /// <summary>
    /// Elapsed time in milliseconds (present when Type is Completed).
    /// </summary>
    public long? DurationMs { get; init; }

    /// <summary>
    /// Accumulated content blocks for real-time rendering (present on BlocksUpdated chunks).
    /// </summary>
    public IReadOnlyList<AiBlock>? Blocks { get; init; }
}
