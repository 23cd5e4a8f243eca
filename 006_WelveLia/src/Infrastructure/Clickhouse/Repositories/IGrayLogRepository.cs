using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Clickhouse.Repositories;

/// <summary>
/// Log ids and per-log counts are int, but the total since a moment is long because it sums across
/// all logs. GetPartialOfLog, GetEventsCountInLog and GetEventsCountsInLogBatch take no
/// cancellation token. Frequency keys may carry null process or event names, and
/// GetFilteredEventsByKeys takes keys in that same tuple shape, so a frequency key can be passed
/// back as a filter.
/// </summary>
public interface IGrayLogRepository
{
    /// <summary>
    /// Выдает информацию из лога
    /// </summary>
    Task<GrayLog> GetLogById(int id, CancellationToken ct = default);

    /// <summary>
    /// Выдает части лога
    /// </summary>
    /// <param name="sourceGrayLogId"> Индекс лога файла</param>
    /// <param name="startEventTime"> Время начала</param>
    /// <param name="endEventTime"> Время окончания</param>
    Task<List<GrayUserEvent>> GetPartialOfLog(
        int sourceGrayLogId,
        DateTime startEventTime,
        DateTime endEventTime);

    /// <summary>
    /// Выдает количество событий в логе
    /// </summary>
    public Task<int> GetEventsCountInLog(int id);

    /// <summary>
    /// Выдает количество событий для нескольких логов одним запросом
    /// </summary>
    /// <param name="logIds">Массив найденных логов</param>
    public Task<Dictionary<int, int>> GetEventsCountsInLogBatch(IEnumerable<int> logIds);

    /// <summary>
    /// Выдает суммарное количество событий по всем логам с момента <paramref name="sinceUtc"/> (включительно).
    /// </summary>
    Task<long> GetTotalEventsCountSince(DateTime sinceUtc, CancellationToken ct = default);

    /// <summary>
    /// Выдает частоты событий для набора (LogId, startTime, endTime).
    /// Возвращает словарь, где ключ — кортеж (EventType, ProcessName, EventName), а значение — количество.
    /// </summary>
    /// <param name="logTimeRanges">Массив диапазонов времени для логов (LogId, StartTime, EndTime)</param>
    /// <param name="ct">Токен отмены</param>
    public Task<Dictionary<(EventType eventType, string? processName, string? eventName), int>> GetEventFrequencies(
        IEnumerable<(int logId, DateTime startTime, DateTime endTime)> logTimeRanges,
        CancellationToken ct = default);

    /// <summary>
    /// Выдает события, отфильтрованные по указанным ключам.
    /// Каждый ключ содержит <see cref="EventType"/>, ProcessName и EventName.
    /// </summary>
    /// <param name="logTimeRanges">Диапазоны времени для логов (LogId, StartTime, EndTime)</param>
    /// <param name="eventKeys">Ключи событий для фильтрации (EventType, ProcessName, EventName)</param>
    /// <param name="ct">Токен отмены</param>
    public Task<List<GrayUserEvent>> GetFilteredEventsByKeys(
        IEnumerable<(int logId, DateTime startTime, DateTime endTime)> logTimeRanges,
        IEnumerable<(EventType eventType, string? processName, string? eventName)> eventKeys,
        CancellationToken ct = default);
}
