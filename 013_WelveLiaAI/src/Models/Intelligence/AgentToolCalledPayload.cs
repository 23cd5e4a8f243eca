/*
 * Immutable record of one tool call in an agent run, with summaries and duration.
 */
namespace WelveLia.AI.Models.Intelligence;

public sealed record AgentToolCalledPayload(
    Guid RunId,
    string ToolName,
    string ArgsSummary,
    string ResultSummary,
    long DurationMs,
    DateTime At);
