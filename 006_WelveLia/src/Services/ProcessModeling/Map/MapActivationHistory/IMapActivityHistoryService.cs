/*
 * Reads and records activity per map: a count of changes for each day, the history entries for one
 * chosen day, and notice of new domain events.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Services.ProcessModeling.Map.MapActivationHistory;

public interface IMapActivityHistoryService : IScopedService
{
    /// <summary>
    /// SortedDictionary enumerates its DateOnly keys in ascending order, so days come back oldest
    /// first; new CancellationToken() equals CancellationToken.None.
    /// </summary>
    Task<SortedDictionary<DateOnly, int>> GetDailyChangeSummary(Guid mapId,
        CancellationToken cancellationToken = new CancellationToken());

    Task<IReadOnlyCollection<MapActivityHistoryDto>> GetMapActivityHistoryByDay(Guid mapId, DateOnly forDate,
        CancellationToken cancellationToken = new CancellationToken());

    Task NotifyNewMapActivityHistory(Guid mapId, IReadOnlyCollection<EventEntity> events,
        CancellationToken cancellationToken = new CancellationToken());
}
