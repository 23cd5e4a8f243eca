namespace WelveLia.AI.Services.Watcher;

/// <summary>
/// Запрос на регистрацию отслеживания фоновой задачи.
/// Используется <c>RegisterWatchTool</c> для начала мониторинга long-running процессов.
/// </summary>
public sealed record WatchRegistrationRequest
{
    /// <summary>Идентификатор разговора.</summary>
    public required Guid ConversationId { get; init; }

    /// <summary>Тип наблюдаемой задачи.</summary>
    public required string TaskType { get; init; }

    /// <summary>Внешний идентификатор задачи.</summary>
    public required string ExternalTaskId { get; init; }

    /// <summary>Идентификатор пользователя, инициировавшего наблюдение.</summary>
    public required string UserId { get; init; }

    /// <summary>Идентификатор страницы (для UI-контекста).</summary>
    public string? PageId { get; init; }

    /// <summary>Идентификатор Discovery-контекста (если задача отслеживает Discovery pipeline).</summary>
    public Guid? DiscoveryContextId { get; init; }
}
