/*
 * Lets the authenticated user list their favorite maps and add or remove a map by id under
 * api/v0/favorites, delegating to IUserFavoriteService with the caller's identity built from the
 * ClaimsPrincipal through UserDto. Adding and removing both declare Reader access on the map
 * through the ResourceAccess attribute paired with the [ResourceId] parameter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.UserFavorite;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.UserFavorites;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers
{
    [ApiController]
    [Authorize]
    [BaseLicensedResource]
    [Route("api/v0/favorites")]
    [Tags("User favorites API")]
    public class UserFavoriteApiController : ControllerBase
    {
        private IUserFavoriteService _service;

        public UserFavoriteApiController(IUserFavoriteService service)
        {
            _service = service;
        }

        /// <summary>
        /// IAccessEvaluationService is resolved for each request from the container through
        /// [FromServices] and handed to the service method rather than injected into the
        /// controller; the call returns FavoriteMapDto items.
        /// </summary>
        [HttpGet("maps")]
        public async Task<IReadOnlyCollection<FavoriteMapDto>> GetFavoriteMaps([FromServices] IAccessEvaluationService accessEvaluationService, CancellationToken cancellationToken)
        {
            return await _service.GetFavoriteMapIds(new UserDto(User), accessEvaluationService, cancellationToken);
        }

        [HttpPost("maps/{mapId}")]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<IActionResult> AddFavoriteMap([ResourceId] Guid mapId, CancellationToken cancellationToken)
        {
            await _service.AddFavoriteMap(new UserDto(User).Id.ToString(), mapId, cancellationToken);
            return NoContent();
        }

        /// <summary>
        /// Removal declares the same Reader requirement as adding, so a caller needs read access to
        /// the map to remove it from favorites.
        /// </summary>
        [HttpDelete("maps/{mapId}")]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<IActionResult> RemoveFavoriteMap([ResourceId] Guid mapId, CancellationToken cancellationToken)
        {
            await _service.RemoveFavoriteMap(new UserDto(User).Id.ToString(), mapId, cancellationToken);
            return NoContent();
        }

    }
}
