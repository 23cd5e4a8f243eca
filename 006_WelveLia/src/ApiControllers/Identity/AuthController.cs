using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Common;
using WelveLia.Common.Extensions;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.ApiControllers.Identity;

/// <summary>
/// Login, refresh and logout over IAuthService: POST api/v0/auth/token, api/v0/auth/refresh-token
/// (the refresh token comes in the RefreshToken cookie) and api/v0/auth/logout.
/// </summary>
[Route("api/v0/auth")]
[Tags("Auth")]
[ApiController]
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;

    public AuthController(IAuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Checks the credentials (or the Negotiate ticket in the Authorization header) and returns the
    /// tokens; a refresh token, when issued, goes into the cookie.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("token")]
    public async Task<IActionResult> Token([FromBody] LoginViewModel model, CancellationToken cancellationToken)
    {
        var (response, refreshToken) = await _authService.Login(model, Request.Headers.Authorization.ToString(), cancellationToken);
        if (refreshToken is not null)
            Response.Cookies.AppendRefreshTokenCookie(refreshToken);
        return Ok(response);
    }

    /// <summary>
    /// Issues new tokens for the refresh token of the cookie.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("refresh-token")]
    public async Task<IActionResult> RefreshToken(CancellationToken cancellationToken)
    {
        if (!Request.Cookies.TryGetValue(Constants.TokenConstants.REFRESH_TOKEN_COOKIE_NAME, out var token))
            return Unauthorized();
        var (response, refreshToken) = await _authService.Refresh(token, cancellationToken);
        if (refreshToken is not null)
            Response.Cookies.AppendRefreshTokenCookie(refreshToken);
        return Ok(response);
    }

    /// <summary>
    /// Revokes the current user's tokens and drops the cookie.
    /// </summary>
    [Authorize]
    [HttpPost("logout")]
    public async Task<IActionResult> Logout([FromServices] ICurrentUser currentUser, CancellationToken cancellationToken)
    {
        await _authService.Logout(currentUser.GetUserId().ToString(), cancellationToken);
        Response.Cookies.Delete(Constants.TokenConstants.REFRESH_TOKEN_COOKIE_NAME);
        return NoContent();
    }
}
