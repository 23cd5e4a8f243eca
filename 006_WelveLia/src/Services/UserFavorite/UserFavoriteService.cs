/*
 * Keeps each user's favorite maps as UserId and MapId rows alongside the Maps table. Adding and
 * removing first check that the map exists, then reject a duplicate or a missing favorite, and
 * each change is saved at once. Reading returns only favorites whose map still exists and which
 * the access evaluation service lets the user read.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.UserFavorites;

namespace WelveLia.Services.UserFavorite;

public class UserFavoriteService : IUserFavoriteService, IScopedService
{
    private readonly PSDatabaseContext _dbContext;

    public UserFavoriteService(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Добавляет эталонную карту в избранное текущего пользователя.
    /// </summary>
    public async Task AddFavoriteMap(string userId, Guid mapId, CancellationToken cancellationToken = default)
    {
        // An empty id gets the same error as an unknown map, without a database query.
        if (mapId == Guid.Empty)
            throw new NotFoundException("Map is not found");

        var mapExists = await _dbContext.Maps.AnyAsync(m => m.Id == mapId, cancellationToken);
        if (!mapExists)
            throw new NotFoundException("Map is not found");

        var alreadyFavorite = await _dbContext.UserFavoriteMaps
            .AnyAsync(p => p.UserId == userId && p.MapId == mapId, cancellationToken);

        // A repeated add is a validation error rather than a silent no-op.
        if (alreadyFavorite)
        {
            throw new BusinessValidationException("Map is already favorite"); 
        }

        await _dbContext.UserFavoriteMaps.AddAsync(new UserFavoriteMap
        {
            UserId = userId,
            MapId = mapId
        }, cancellationToken);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Удаляет эталонную карту из избранного текущего пользователя.
    /// </summary>
    public async Task RemoveFavoriteMap(string userId, Guid mapId, CancellationToken cancellationToken = default)
    {
        if (mapId == Guid.Empty)
            throw new NotFoundException("Map is not found");

        // Removal also requires the map to exist, so a favorite that points to a deleted map fails
        // with "Map is not found" instead of being removed.
        var mapExists = await _dbContext.Maps.AnyAsync(m => m.Id == mapId, cancellationToken);
        if (!mapExists)
            throw new NotFoundException("Map is not found");

        // Loaded with tracking so that Remove below marks this row for deletion.
        var entity = await _dbContext.UserFavoriteMaps
            .FirstOrDefaultAsync(p => p.UserId == userId && p.MapId == mapId, cancellationToken);

        if (entity is null)
        {
            throw new NotFoundException("Map is not in favorites");
        }

        _dbContext.UserFavoriteMaps.Remove(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Получить доступные карты, указанные в избранном пользователем
    /// </summary>
    public async Task<IReadOnlyCollection<FavoriteMapDto>> GetFavoriteMapIds(UserDto user, IAccessEvaluationService accessEvaluationService, CancellationToken cancellationToken = default)
    {
        // UserId is compared as a string, hence the conversion of the user's id.
        var favoriteMapIds = await _dbContext.UserFavoriteMaps
            .Where(p => p.UserId == user.Id.ToString())
            .Select(p => p.MapId)
            .ToListAsync(cancellationToken);
        // With no favorites, both the Maps query and the access check are skipped.
        if (favoriteMapIds.IsEmpty())
            return [];
        // Contains becomes an IN filter, so favorite ids with no matching map row drop out here.
        var favoriteMaps = await _dbContext.Maps
            .Where(m => favoriteMapIds.Contains(m.Id))
            .Select(m => new FavoriteMapDto(m.Id, 0, m.Title, m.Level == 1, null))
            .ToListAsync(cancellationToken);
        
        if (favoriteMaps.IsEmpty()) 
            return [];
        // The access filter takes string ids and returns Guids. Example: with three favorites,
        // where one map was deleted and one is not readable, a single map is returned.
        var mapIdsStrings = favoriteMaps.Select(p=>p.Id.ToString()).ToArray();
        var availableMapIds = await accessEvaluationService.FilterReadableResources<Guid>(user, AccessRuleResourceType.Map, mapIdsStrings, true, cancellationToken);
        return [.. favoriteMaps.Where(p => availableMapIds.Contains(p.Id))];
    }
}
