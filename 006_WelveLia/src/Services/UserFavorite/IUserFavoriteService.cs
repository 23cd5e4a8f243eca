/*
 * Scoped service contract for adding, removing and listing a user's favorite maps, with the user
 * given as a string id and the map as a Guid.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.UserFavorites;

namespace WelveLia.Services.UserFavorite;

public interface IUserFavoriteService : IScopedService
{
    Task AddFavoriteMap(string userId, System.Guid mapId, System.Threading.CancellationToken cancellationToken = default);
    Task RemoveFavoriteMap(string userId, System.Guid mapId, System.Threading.CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike add and remove, listing takes the whole user DTO and an access evaluation service
    /// from the caller. It returns FavoriteMapDto items rather than bare ids.
    /// </summary>
    Task<IReadOnlyCollection<FavoriteMapDto>> GetFavoriteMapIds(UserDto user, IAccessEvaluationService accessEvaluationService, System.Threading.CancellationToken cancellationToken = default);
}
