namespace WelveLia.AI.Services.TokenTracking;

/// <summary>
/// Запись об использованных токенах для сохранения как SessionEvent.ToolResult.
/// </summary>
public sealed record TokenUsageEntry(
    string OperationType,
    string? UserId,
    string? SessionId,
    string Provider,
    string ModelId,
    int InputTokens,
    int OutputTokens,
    long? ExecutionTimeMs);
