namespace WelveLia.AI.Services.TokenTracking;

/// <summary>
/// Ambient-контекст операции потребления токенов.
/// Вставляется в Agent Framework middleware для обогащения TokenUsageEntry
/// метаданными пользователя и типом операции.
/// </summary>
public sealed class TokenOperationScope
{
    /// <summary>
    /// Тип операции (discovery-analyze, chat, rag-query).
    /// </summary>
    public required string OperationType { get; init; }

    /// <summary>
    /// Идентификатор пользователя, инициировавшего операцию.
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// Идентификатор сессии/контекста (AgentSession.Id, DiscoveryContext.Id).
    /// </summary>
    public string? SessionId { get; init; }

    /// <summary>
    /// AsyncLocal flows the value into later awaits and tasks started after it is set. A value set
    /// inside an awaited async method does not flow back to its caller, so concurrent operations
    /// each see their own scope.
    /// </summary>
    private static readonly AsyncLocal<TokenOperationScope?> CurrentScope = new();

    /// <summary>
    /// Получает текущий scope операции (null, если нет активной операции).
    /// </summary>
    public static TokenOperationScope? Current
    {
        get => CurrentScope.Value;
        set => CurrentScope.Value = value;
    }
}
