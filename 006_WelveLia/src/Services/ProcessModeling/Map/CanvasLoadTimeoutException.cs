namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Бросается, когда загрузка карты упирается в таймаут.
/// Маркер для API-слоя: отличает таймаут от обычного исключения по типу, а не
/// по сообщению.
/// </summary>
public sealed class CanvasLoadTimeoutException(Guid mapId, int timeoutSeconds)
    : Exception($"Загрузка карты {mapId} не уложилась в {timeoutSeconds} секунд.")
{
    /// <summary>
    /// The map id and timeout are kept as values, so callers need not parse the message.
    /// </summary>
    public Guid MapId { get; } = mapId;
    public int TimeoutSeconds { get; } = timeoutSeconds;
}
