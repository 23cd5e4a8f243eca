/*
 * Exposes HTTP endpoints that read, issue and revoke the personal access token of the user named
 * by the route id. Reads go to the token provider and writes to the token manager. All actions
 * take userId from the route, and creation also records the calling user's id taken from the
 * request principal. Reading needs only the base licence and the view permission, while creating
 * and revoking also carry the Pro licence attribute and the edit permission key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.DTOs.Core.Identity;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Requests.Auth;
using WelveLia.Models.Responses;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers.Identity;

[ApiController, BaseLicensedResource]
[Authorize]
[Route("api/v0/users/{userId:guid}/personal-access-tokens")]
[ProducesResponseType<ErrorResponse>(StatusCodes.Status401Unauthorized)]
[ProducesResponseType<ErrorResponse>(StatusCodes.Status403Forbidden)]
[ProducesResponseType<ErrorResponse>(StatusCodes.Status500InternalServerError)]
public class UserPersonalAccessTokensController : ControllerBase
{
    private readonly IPersonalAccessTokenManager _tokenManager;
    private readonly IPersonalAccessTokenProvider _tokenProvider;

    public UserPersonalAccessTokensController(
        IPersonalAccessTokenManager tokenManager,
        IPersonalAccessTokenProvider tokenProvider)
    {
        _tokenManager = tokenManager;
        _tokenProvider = tokenProvider;
    }

    [HttpGet, ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsViewKey")]
    public Task<PersonalAccessTokenDto> GetTokenByUser([FromRoute] Guid userId, CancellationToken cancelToken)
    {
        return _tokenProvider.GetUserToken(userId, cancelToken);
    }

    [HttpPost, ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
    public Task<string> CreateToken([FromRoute] Guid userId, [FromBody] PatCreationRequest request, CancellationToken cancelToken)
    {
        // The first id is the token's owner from the route and the second is built from the
        // authenticated principal through UserDto, so the user issuing the token can differ from
        // its owner. The string the manager returns is sent back as the response body.
        return _tokenManager.CreateToken(userId, new UserDto(User).Id, request.ExpirationDate, cancelToken);
    }

    [HttpDelete, ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
    public Task RevokeToken([FromRoute] Guid userId, CancellationToken cancelToken)
    {
        // Only the route user id is passed, so this revokes that user's token without naming a
        // specific token.
        return _tokenManager.RevokeUserToken(userId, cancelToken);
    }
}
