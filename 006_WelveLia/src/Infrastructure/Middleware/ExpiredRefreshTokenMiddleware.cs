/*
 * Writes a security audit entry when a request to a refresh-token path carries a RefreshToken
 * cookie holding a JWT that has already expired. It only reads the token, without validating
 * signature or lifetime. It takes the name claim for the audit payload and then passes the request
 * on without rejecting or altering it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.AspNetCore.Http;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Identity;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;

namespace WelveLia.Infrastructure.Middleware;

public class ExpiredRefreshTokenMiddleware
{
    /// <summary>
    /// Set once in the constructor and only read afterwards.
    /// </summary>
    private RequestDelegate next;
    private const string REFRESH_TOKEN_COOKIE_NAME = "RefreshToken";

    /// <summary>
    /// The standard name claim type URI, the same value as ClaimTypes.Name; the user name recorded
    /// in the audit payload is read from this claim.
    /// </summary>
    private const string NAME = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

    public ExpiredRefreshTokenMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    /// <summary>
    /// The audit and user services are injected per call rather than through the constructor,
    /// because this middleware instance lives for the whole application while those services are
    /// resolved per request.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, ISecurityAuditService securityAuditService, UsersService usersService)
    {
        // The path check is a plain substring match, so any path containing "refresh-token"
        // qualifies if the cookie is present.
        if (context.Request.Path.Value != null
            && context.Request.Path.Value.Contains("refresh-token")
            && context.Request.Cookies.TryGetValue(REFRESH_TOKEN_COOKIE_NAME, out var refreshToken))
        {
            var handler = new JwtSecurityTokenHandler();

            JwtSecurityToken? jwtSecurityToken = null;
            try
            {
                // A malformed token throws and is swallowed, and a token that is not a
                // JwtSecurityToken yields null through the cast; either way the audit step is
                // skipped.
                jwtSecurityToken = handler.ReadToken(refreshToken) as JwtSecurityToken;
            }
            catch (Exception)
            {
            }

            // ValidTo is in UTC, matching UtcNow. A token with no exp claim reports
            // DateTime.MinValue and so also counts as expired.
            if (jwtSecurityToken != null && jwtSecurityToken.ValidTo < DateTime.UtcNow)
            {
                // Null when the token has no name claim; the audit payload then carries a null
                // UserName.
                var email = jwtSecurityToken.Claims.FirstOrDefault(x => x.Type == NAME)?.Value;

                await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
                {
                    Action = SecurityLoggableAction.TokenExpired,
                    ActionResult = AuditOperationResult.Success,
                    Subject = WelveLia.Models.Enums.AuditSubject.System,
                    Message = "Token has expired",
                    Payload = new { UserName = email }
                });
            }

        }

        // The request continues whether or not an expired token was found.
        await next(context);
    }
}
