/*
 * Updates a map's stored metadata (title, level, identifier, additional cost) and reads titles,
 * cost and soft-deleted maps. The title, level and identifier updates each open a database
 * transaction, change the tracked map entity, stamp the modifying user and UTC time, sync the tree
 * through the materializer and commit; any exception rolls the transaction back and is rethrown.
 * Change notifications are sent only after the try block finishes, so a failed update publishes
 * nothing. ChangeMapLevelAsync checks the branch and the user's permissions before handing off to
 * UpdateMapLevelAsync. The additional cost update runs without a transaction, tree sync or
 * notification.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Map metadata service implementation.
/// Updates Map table and syncs to Tree.
/// </summary>
public class MapMetadataService : IMapMetadataService, IScopedService
{
    /// <summary>
    /// The context is shared by every method here; map changes are tracked on it and written only
    /// when SaveChangesAsync is called.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<MapMetadataService> _logger;
    private readonly ITreeMaterializerService _treeMaterializer;
    private readonly ITreeChangeNotificationService _changeNotification;
    private readonly IBranchResolverService _branchResolver;
    private readonly IMapPermissionsService _mapPermissionsService;

    /// <summary>
    /// Initializes a new instance of the <see cref="MapMetadataService"/> class.
    /// </summary>
    /// <param name="dbContext">The database context.</param>
    /// <param name="dateTimeProvider">The date time provider.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="treeMaterializerService">The tree materializer service.</param>
    /// <param name="treeChangeNotificationService">The tree change notification service.</param>
    /// <param name="branchResolverService">The branch resolver service.</param>
    /// <param name="mapPermissionsService">The map permissions service.</param>
    public MapMetadataService(
        PSDatabaseContext dbContext,
        IDateTimeProvider dateTimeProvider,
        ILogger<MapMetadataService> logger,
        ITreeMaterializerService treeMaterializerService,
        ITreeChangeNotificationService treeChangeNotificationService,
        IBranchResolverService branchResolverService,
        IMapPermissionsService mapPermissionsService)
    {
        _dbContext = dbContext;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
        _treeMaterializer = treeMaterializerService;
        _changeNotification = treeChangeNotificationService;
        _branchResolver = branchResolverService;
        _mapPermissionsService = mapPermissionsService;
    }

    /// <inheritdoc />
    public async Task UpdateMapTitleAsync(
        Guid mapId,
        string newTitle,
        Guid userId,
        CancellationToken ct = default)
    {
        // The transaction is opened before the lookup, so the save and the commit below happen
        // together and any failure before commit reaches the rollback.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            // Update Map table
            var map = await _dbContext.Maps.FindAsync([mapId], ct);
            // The title path checks only for null, while the level path also rejects maps with
            // DeletedOn set.
            if (map is null)
            {
                _logger.LogWarning(
                    "Map {MapId} not found for title update",
                    mapId);
                throw new MapNotFoundException(mapId);
            }

            // These assignments only change the tracked entity; nothing is written until the save
            // two steps down.
            map.Title = newTitle;
            map.LastModifiedBy = userId;
            map.LastModifiedOn = _dateTimeProvider.UtcNow;

            // Update tree title
            await _treeMaterializer.SyncMapTitleAsync(mapId, newTitle, ct);

            // In this method the tree sync runs before the map row is saved.
            await _dbContext.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            _logger.LogInformation("Updated map {MapId} title to '{NewTitle}'", mapId, newTitle);
        }
        catch
        {
            // The rollback also covers MapNotFoundException thrown above; the bare throw rethrows
            // the original exception unchanged.
            await transaction.RollbackAsync(ct);
            throw;
        }

        // Passes null for the identifier argument, while the identifier update passes null for the
        // title.
        await _changeNotification.NotifyMapRenamedAsync(mapId, newTitle, null, ct);
    }

    /// <inheritdoc />
    public async Task<byte> ChangeMapLevelAsync(
        Guid mapId,
        byte newLevel,
        UserDto user,
        CancellationToken ct = default)
    {
        // A null branch means there is no editable draft branch, and the method fails here before
        // any permission check.
        var branchId = await _branchResolver.ResolveBranchAsync(mapId, ct)
            ?? throw new AccessValidationException(
                "Changing the level is not allowed: the map has no editable draft branch.");

        // Permissions are computed for this map, branch and user together; only CanChangeLevel is
        // consulted.
        var permissions = await _mapPermissionsService.ComputePermissionsAsync(mapId, branchId, user, ct);
        if (!permissions.CanChangeLevel)
        {
            throw new AccessValidationException(
                "Changing the level is not allowed for the current map status or user permissions.");
        }

        // Returns the level the map had before the change, as reported by the shared update path.
        return await UpdateMapLevelAsync(mapId, newLevel, user.Id, ct);
    }

    /// <inheritdoc />
    public async Task<byte> UpdateMapLevelAsync(
        Guid mapId,
        byte newLevel,
        Guid userId,
        CancellationToken ct = default)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
        // Declared outside the try so it can be used after commit; the catch always rethrows, so
        // any code after the try sees it assigned.
        byte oldLevel;
        try
        {
            // The lock is taken first inside the transaction, so the map read and every later step
            // run after it is acquired.
            await _treeMaterializer.AcquireAnalyticTreeLockAsync(ct);

            // Update Map table
            var mapEntity = await _dbContext.Maps.FindAsync([mapId], ct);
            // Soft-deleted maps count as not found here, unlike in the title and identifier
            // updates.
            if (mapEntity is null || mapEntity.DeletedOn.HasValue)
            {
                _logger.LogWarning(
                    "Map {MapId} not found for level update",
                    mapId);
                throw new MapNotFoundException(mapId);
            }

            // No-op guard: a level change to the same value is rejected.
            if (mapEntity.Level == newLevel)
            {
                // For example, asking to move a map at level 2 to level 2 throws a
                // ConflictException instead of silently succeeding.
                throw new ConflictException($"Map '{mapId}' is already at level {newLevel}.");
            }

            // Reject levels the map's notation is not actually enabled for.
            var levelAvailable = await _dbContext.Notations
                .AsNoTracking()
                .Where(notation => notation.Name.ToLower() == mapEntity.Notation.ToLower())
                .SelectMany(notation => notation.LevelSettings)
                .AnyAsync(levelSetting => levelSetting.LevelNumber == newLevel, ct);
            // Notation names are compared after lowercasing both sides, so the match ignores case;
            // the level is available when any level setting of any matching notation has that
            // number. With settings only for levels 1 and 3, a request for level 2 fails here.
            if (!levelAvailable)
            {
                throw new BusinessValidationException(
                    $"Notation '{mapEntity.Notation}' is not active on level {newLevel}.");
            }

            // The previous level must be captured before it is overwritten, because it is logged,
            // notified and returned.
            oldLevel = mapEntity.Level;
            mapEntity.Level = newLevel;
            mapEntity.LastModifiedBy = userId;
            mapEntity.LastModifiedOn = _dateTimeProvider.UtcNow;

            // Here the map row is saved before the tree is synced, so the tree steps run against
            // the updated level inside the same open transaction.
            await _dbContext.SaveChangesAsync(ct);

            // Update Tree level
            await _treeMaterializer.SyncMapLevelAsync(mapId, newLevel, ct);

            // Link re-evaluation follows the tree level sync and still happens before commit, so a
            // failure here also undoes the level change.
            await _treeMaterializer.ReevaluateMapLevelLinksAsync(mapId, ct);

            await transaction.CommitAsync(ct);

            _logger.LogInformation(
                "Updated map {MapId} level {OldLevel} -> {NewLevel}",
                mapId, oldLevel, newLevel);
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }

        // Sent only after a successful commit, with both the old and new level.
        await _changeNotification.NotifyMapLevelChangedAsync(mapId, oldLevel, newLevel, ct);
        return oldLevel;
    }

    /// <inheritdoc />
    public async Task UpdateMapIdentifierAsync(
        Guid mapId,
        string? identifier,
        Guid userId,
        CancellationToken ct = default)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            // Update Map table
            var map = await _dbContext.Maps.FindAsync([mapId], ct);
            if (map is null)
            {
                _logger.LogWarning(
                    "Map {MapId} not found for identifier update",
                    mapId);
                throw new MapNotFoundException(mapId);
            }

            // A null identifier is stored as null; the log line below shows it as "(null)".
            map.Identifier = identifier;
            map.LastModifiedBy = userId;
            map.LastModifiedOn = _dateTimeProvider.UtcNow;

            // Update tree identifier
            await _treeMaterializer.SyncMapIdentifierAsync(mapId, identifier, ct);

            await _dbContext.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            _logger.LogInformation(
                "Updated map {MapId} identifier to '{Identifier}'",
                mapId, identifier ?? "(null)");
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }

        // The title argument is null and the identifier carries the new value.
        await _changeNotification.NotifyMapRenamedAsync(mapId, null, identifier, ct);
    }

    /// <inheritdoc />
    public async Task UpdateMapAdditionalCostAsync(
        Guid mapId,
        decimal? additionalCost,
        Guid userId,
        CancellationToken ct = default)
    {
        // Update Map table
        var map = await _dbContext.Maps.FindAsync([mapId], ct);
        // This update uses a single SaveChangesAsync with no explicit transaction, tree sync or
        // change notification.
        if (map is null)
        {
            _logger.LogWarning(
                "Map {MapId} not found for additional cost update",
                mapId);
            throw new MapNotFoundException(mapId);
        }

        // Passing null clears the stored cost.
        map.AdditionalCost = additionalCost;
        map.LastModifiedBy = userId;
        map.LastModifiedOn = _dateTimeProvider.UtcNow;

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Updated map {MapId} additional cost to {Cost}",
            mapId, additionalCost?.ToString() ?? "(null)");
    }

    /// <inheritdoc />
    public async Task<decimal?> GetMapAdditionalCostAsync(
        Guid mapId,
        CancellationToken ct = default)
    {
        // Query for minimal columns needed
        var map = await _dbContext.Maps.AsNoTracking()
            .Where(m => m.Id == mapId)
            .Select(m => new { m.AdditionalCost })
            .FirstOrDefaultAsync(ct)
            ?? throw new MapNotFoundException(mapId);

        // Projecting into an anonymous object lets a missing map (exception above) be told apart
        // from an existing map whose cost is null (returned as null).
        return map.AdditionalCost;
    }

    /// <inheritdoc />
    public async Task<Dictionary<Guid, string>> GetMapTitlesAsync(
        IEnumerable<Guid> mapIds,
        CancellationToken ct = default)
    {
        var mapIdsList = mapIds.ToList();
        // The input is enumerated once into a list; an empty list returns an empty dictionary
        // without querying.
        if (mapIdsList.Count == 0)
        {
            return [];
        }

        // Soft-deleted maps and unknown ids are left out of the result, and a null title becomes
        // an empty string; duplicate input ids give one entry each because they only feed
        // Contains.
        var map = await _dbContext.Maps
            .AsNoTracking()
            .Where(m => mapIdsList.Contains(m.Id) && m.DeletedOn == null)
            .ToDictionaryAsync(x => x.Id, x => x.Title ?? string.Empty, ct);

        return map;
    }

    /// <inheritdoc />
    public async Task<List<DeletedMapInfo>> GetDeletedMapsAsync(CancellationToken ct = default)
    {
        // Global query filters are bypassed so soft-deleted rows can be read; the result is
        // ordered with the most recent deletion first.
        var deletedMaps = await _dbContext.Maps
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(m => m.DeletedOn != null)
            .Select(m => new DeletedMapInfo
            {
                MapId = m.Id,
                Title = m.Title,
                DeletedOn = m.DeletedOn!.Value,
                DeletedBy = m.DeletedBy!.Value
            })
            .OrderByDescending(m => m.DeletedOn)
            .ToListAsync(ct);

        return deletedMaps;
    }
}
