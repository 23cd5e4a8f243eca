/*
 * Stores and reads published versions of a map. It lists them as DTOs, finds one by published
 * number or by source branch, gives the latest number, and adds or records entries.
 */
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Infrastructure.EventSourcing.Versioning;

public interface IPublishedVersionRepository
{
    Task<IEnumerable<PublishedVersionDto>> GetPublishedVersionsAsync(Guid mapId, CancellationToken ct = default);
    /// <summary>
    /// The result is a nullable entity, so callers must handle a number that has no version.
    /// </summary>
    Task<PublishedVersionEntity?> GetByPublishedVersionNumberAsync(Guid mapId, int publishedVersionNumber, CancellationToken ct = default);
    Task<int> GetLatestPublishedVersionNumberAsync(Guid mapId, CancellationToken ct = default);
    /// <summary>
    /// AddAsync takes an entity the caller has already built. RecordPublishedVersionAsync instead
    /// takes the stream version, timestamp, user and branch, returns the entity, and treats the
    /// version as unapproved unless the caller says otherwise.
    /// </summary>
    Task AddAsync(PublishedVersionEntity entity, CancellationToken ct = default);

    /// <summary>
    /// Возвращает сущность PublishedVersionEntity по Id ветки-источника SNAPSHOT.
    /// Используется для idempotency-проверки перед созданием новой записи
    /// в <see cref="RecordPublishedVersionAsync"/>.
    /// </summary>
    Task<PublishedVersionEntity?> GetBySourceBranchIdAsync(
        Guid mapId,
        Guid sourceBranchId,
        CancellationToken ct = default);

    /// <summary>
    /// Записывает опубликованную версию карты.
    /// </summary>
    Task<PublishedVersionEntity> RecordPublishedVersionAsync(
        Guid mapId,
        long streamVersion,
        DateTimeOffset timestamp,
        Guid userId,
        Guid branchId,
        bool isApproved = false,
        CancellationToken ct = default);
}
