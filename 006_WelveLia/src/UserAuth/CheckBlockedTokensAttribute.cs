/*
 * Authorization filter that checks the bearer token in order. Setting context.Result ends the
 * request with that JSON response, and leaving it unset lets the request continue. Endpoints
 * marked AllowAnonymous and personal-access-token identities skip all checks. Otherwise the second
 * space-separated part of the Authorization header is read as a JWT, and a "Report" claim equal to
 * "true" admits it. Ticket users then need an enabled, unexpired external link, and other users
 * need a stored, unblocked access token.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Helpers;

namespace WelveLia.UserAuth;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class CheckBlockedTokensAttribute : Attribute, IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var dbContext = context.HttpContext.RequestServices.GetService<PSDatabaseContext>();

        // Compares exact types, so a subclass of AllowAnonymousAttribute in the endpoint metadata
        // does not count.
        var isAllowAnonymous = context.ActionDescriptor.EndpointMetadata.Any(x => x.GetType() == typeof(AllowAnonymousAttribute));
        if (isAllowAnonymous)
            return;

        var bearerToken = context.HttpContext.Request.Headers.Authorization.ToString();

        var isPAT = context.HttpContext.User.Identity?.IsAuthenticated == true &&
                    context.HttpContext.User.Identity.AuthenticationType == "Personal Access Token";
        if (isPAT)
            return;

        if (string.IsNullOrEmpty(bearerToken))
            SetUnauthorized(context);
        else
        {
            // For "Bearer abc" the parts are "Bearer" and "abc"; the scheme word is not checked
            // and only the second part is used as the token.
            var parts = bearerToken.Split(" ");
            if (parts.Length < 2)
            {
                SetUnauthorized(context);
                return;
            }

            var token = parts[1];
            var tokenSerialize = new JwtSecurityTokenHandler().ReadJwtToken(token);

            var reportInToken = tokenSerialize.Claims.FirstOrDefault(c => c.Type == "Report");
            if (reportInToken?.Value == "true")
                return;

            if (TicketUserHelper.IsTicketUser(context.HttpContext.User))
            {
                var model = await dbContext.ExternalLinks.FirstOrDefaultAsync(x => x.Ticket == token);
                // A link passes when it is enabled and is either not date-limited or has a
                // DateLimit no earlier than now; a missing or lapsed link gives 400 rather than
                // 401.
                if (model != null && model.IsEnabled &&
                    !(model.IsDateLimited && model.DateLimit < DateTime.UtcNow)) return;

                SetBadRequest(context);
            }
            else
            {
                var modelToken = await dbContext.UserTokens.FirstOrDefaultAsync(a => a.AccessToken == token);
                // Matches the exact stored AccessToken string; an unknown or blocked token gives
                // 401, and a found, unblocked one leaves Result unset.
                if (modelToken == null || modelToken.IsBlocked) SetUnauthorized(context);
            }
        }
    }

    private static void SetUnauthorized(AuthorizationFilterContext context)
    {
        context.Result = new JsonResult(new { Error = "Unauthorized" })
        {
            StatusCode = StatusCodes.Status401Unauthorized
        };
    }

    private static void SetBadRequest(AuthorizationFilterContext context)
    {
        context.Result = new JsonResult(new { Error = "Shared resource is no longer accessible" })
        {
            StatusCode = StatusCodes.Status400BadRequest
        };
    }
}
