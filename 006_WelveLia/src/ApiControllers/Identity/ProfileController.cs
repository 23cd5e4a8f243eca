/*
 * Serves the signed-in caller's own profile: reading it, replacing the avatar and changing the
 * display name. Class-level attributes require authentication plus the blocked-token and
 * base-licence checks before any action runs. Reading goes through a user CRUD service and a
 * current-user accessor, both injected per request. The two updates go through the
 * constructor-injected profile service and pass it the request's User principal rather than an id.
 * The avatar action runs the stored URL through a host-enrichment extension before returning it.
 */
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Common.Extensions;
using WelveLia.Infrastructure.Identity.UserCrud;

namespace WelveLia.ApiControllers.Identity;

using System.Threading;
using System.Threading.Tasks;
using WelveLia.Infrastructure.Auth.Licence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using UserAuth;
using ViewModels.User;
using Services.Interfaces.Core.Identity;

/// <summary>
/// Контроллер профиля пользователя (/api/v0/profile)
/// </summary>
[Route("api/v0/profile")]
[Tags("User Profile")]
[ApiController]
[CheckBlockedTokensAttribute]
[BaseLicensedResource]
[Authorize]
public class ProfileController : ControllerBase
{
    /// <summary>
    /// Only the two update actions use this field; Get takes its services through [FromServices]
    /// instead.
    /// </summary>
    private readonly IProfileService _profileService;

    public ProfileController(IProfileService profileService)
    {
        _profileService = profileService;
    }

    /// <summary>
    /// Получить профиль текущего пользователя со всеми данными
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(UserProfileDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<UserProfileDto> Get(
        [FromServices] IUserCrudService userCrudService,
        [FromServices] WelveLia.Application.Common.Interfaces.ICurrentUser currentUser,
        CancellationToken cancellationToken)
    {
        // The profile loaded is always the caller's own.
        var result = await userCrudService.GetById(currentUser.GetUserId().ToString(), cancellationToken);
        // No null check is done here; if GetById yields null, the default ASP.NET Core formatters
        // answer 204 No Content instead of a profile.
        return result;
    }

    /// <summary>
    /// Обновить фотографию профиля
    /// </summary>
    [HttpPut("avatar")]
    [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<string> UpdateAvatar(IFormFile avatar, CancellationToken cancellationToken)
    {
        // The avatar is bound from the multipart form, and the service returns the stored URL for
        // it.
        var avatarUrl = await _profileService.UpdateAvatarAsync(avatar, User, cancellationToken);

        // This DTO exists only to carry the URL through EnrichAvatarUrlWithHost, an extension
        // method on it that takes the current HttpContext.
        var userAvatarDto = new UserLiteDto
        {
            AvatarUrl = avatarUrl
        };
        userAvatarDto.EnrichAvatarUrlWithHost(HttpContext);
        // The value is read back from the DTO after the extension has run; the null-forgiving
        // operator only silences the compiler and performs no check.
        return userAvatarDto.AvatarUrl!;
    }

    /// <summary>
    /// Обновить отображаемое имя
    /// </summary>
    [HttpPut("display-name")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> UpdateDisplayName(
        [FromBody] UpdateDisplayNameRequest request, 
        CancellationToken cancellationToken)
    {
        // DisplayName is nullable and is passed on unchanged, with no check made here.
        await _profileService.UpdateDisplayNameAsync(request.DisplayName, User, cancellationToken);
        // The client receives 204 with an empty body.
        return NoContent();
    }
}

/// <summary>
/// Запрос на обновление отображаемого имени
/// </summary>
public class UpdateDisplayNameRequest
{
    /// <summary>
    /// Новое отображаемое имя
    /// </summary>
    public string? DisplayName { get; set; }
}
