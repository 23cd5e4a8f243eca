namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Информация о запросе на действие.
/// </summary>
public sealed record ActionRequestInfo(
    Guid Id,
    string ActionType,
    string Tier,
    string Status,
    string Reasoning,
    DateTime CreatedAt,
    DateTime? ExecutedAt
);
