/*
 * Handles anonymous OpenID Connect sign-in in two steps and serves error descriptions. The browser
 * is first redirected to the authorization address for the connector chosen in the route. The
 * provider then calls back with code and state, which are exchanged for user data. That user is
 * imported, tokens are issued, a refresh-token cookie is set, and the browser goes to the login
 * page. The connector id travels through every call of a sign-in, and errors in both sign-in
 * actions go through OpenIdExceptionFilter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Infrastructure.Auth;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.ApiControllers.Identity;

/// <summary>
/// The [action] token takes each ActionName, so sign-in starts at
/// api/v0/ex-auth/auth-openid/{connectorId}.
/// </summary>
[Route("api/v0/ex-auth/[action]")]
[Tags("User External Auth")]
[ApiController]
public class ExternalAuthController : ControllerBase
{
    private readonly IAuthService _authService;
    private readonly IOpenIdProvider _openIdProvider;
    private readonly IImportUserService _importUserService;
    private readonly OpenIdErrorDescriptionStore _errorsStore;

    public ExternalAuthController(
        IAuthService authService,
        IOpenIdProvider openIdProvider,
        IImportUserService importUserService,
        OpenIdErrorDescriptionStore errorsStore
    )
    {
        _authService = authService;
        _openIdProvider = openIdProvider;
        _importUserService = importUserService;
        _errorsStore = errorsStore;
    }

    /// <summary>
    /// redirect to openid connect generated authorization url
    /// need to trigger the ExternalAuth route
    /// https://stackoverflow.com/questions/69731622/asp-net-core-api-with-identityserver4-external-provider
    /// </summary>
    [AllowAnonymous]
    [ActionName("auth-openid")]
    [HttpGet("{connectorId:int}")]
    [ServiceFilter(typeof(OpenIdExceptionFilter))]
    public async Task<IActionResult> AuthOpenId(
        [FromRoute] int connectorId,
        CancellationToken cancellationToken
    )
    {
        var loginResult = await _openIdProvider.AuthorizeAsync(connectorId, cancellationToken);
        return Redirect(loginResult.AuthorizationAddress);
    }

    /// <summary>
    /// this endpoint is the response of auth openid from openid server, stores user data and redirect to login page
    /// </summary>
    [AllowAnonymous]
    [HttpGet("{connectorId:int}")]
    [ActionName("auth-openid-callback")]
    [ServiceFilter(typeof(OpenIdExceptionFilter))]
    public async Task<IActionResult> AuthOpenIdCallback(
        [FromRoute] int connectorId,
        [FromQuery] string code,
        [FromQuery] string state,
        [FromQuery] string? error,
        CancellationToken cancellationToken
    )
    {
        // A provider-reported error becomes an exception before any code exchange, so the
        // exception filter handles it like other sign-in failures.
        if (error != null)
        {
            throw new ArgumentException(error);
        }

        // Authentication runs outside the try block, so if it fails there is no connector session
        // to end.
        var openIdData = await _openIdProvider.AuthenticateAsync(code, state, connectorId, cancellationToken);
        try
        {
            var user = await _importUserService.ImportOpenIdUserAsync(openIdData, connectorId, cancellationToken);
            var tokensResult = await _authService.AuthorizeAsync(user, AuthenticationType.OpenId, cancellationToken);
            // Item2 is the refresh token; when it is null no cookie is written, but the redirect
            // still happens.
            if (tokensResult.Item2 is not null)
            {
                Response.Cookies.AppendRefreshTokenCookie(tokensResult.Item2);
            }
            // Builds "/login?source=openid".
            return Redirect(QueryHelpers.AddQueryString("/login", "source", "openid"));
        }
        catch
        {
            // if authentication fails, close opened user session in the connector
            await _openIdProvider.EndSessionAsync(openIdData.Name, cancellationToken);
            // Rethrowing after ending the session lets the exception filter still see the original
            // failure.
            throw;
        }
    }

    /// <summary>
    /// Returns the openid error description by error ID.
    /// </summary>
    [AllowAnonymous]
    [ActionName("auth-openid/errors")]
    [HttpGet("{errorId:guid}/description")]
    [ProducesResponseType<string>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetOpenIdErrorDescription([FromRoute] System.Guid errorId, CancellationToken cancellationToken)
    {
        var description = await _errorsStore.GetAsync(errorId, cancellationToken);
        // An id with no stored description gives 404 instead of an empty 200.
        if (description is null)
        {
            return NotFound();
        }
        return Ok(description);
    }
}
