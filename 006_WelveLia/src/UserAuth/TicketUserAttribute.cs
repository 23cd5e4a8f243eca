/*
 * Authorization filter that checks the bearer value in the Authorization header against the
 * database and ends the request with a JSON 401 or 400 by setting context.Result. A ticket user is
 * admitted if the JWT carries a "Report" claim equal to "true", or if IsValidAndActualExternalLink
 * finds a matching enabled, unexpired link. Everyone else needs an unblocked stored access token.
 * Unlike CheckBlockedTokensAttribute, it has no AllowAnonymous or personal-access-token bypass and
 * reads the Report claim only for ticket users.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Domain.Core.ExternalLinks;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Helpers;

namespace WelveLia.UserAuth;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class TicketUserAttribute : Attribute, IAsyncAuthorizationFilter
{
    /// <summary>
    /// One static handler instance serves every request; only ReadJwtToken is called on it.
    /// </summary>
    private static readonly JwtSecurityTokenHandler TokenHandler = new();

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var dbContext = context.HttpContext.RequestServices.GetRequiredService<PSDatabaseContext>();

        var bearerTokenOrTicket = context.HttpContext.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(bearerTokenOrTicket))
        {
            SetUnauthorized(context);
            return;
        }

        var parts = bearerTokenOrTicket.Split(" ");
        // A header with no space, such as "abc", yields a single part and is rejected with 401.
        if (parts.Length < 2)
        {
            SetUnauthorized(context);
            return;
        }

        var token = parts[1];

        if (TicketUserHelper.IsTicketUser(context.HttpContext.User))
        {
            var tokenSerialize = TokenHandler.ReadJwtToken(token);
            var reportInToken = tokenSerialize.Claims.FirstOrDefault(c => c.Type == "Report");
            if (reportInToken?.Value == "true")
                return;

            var isValid = await IsValidAndActualExternalLink(dbContext, token);
            if (!isValid)
            {
                SetBadRequest(context);
                return;
            }
        }
        else
        {
            // The request is admitted only if a token row exists and is not blocked; the query
            // checks existence without loading the row.
            var exists = await dbContext.UserTokens.AnyAsync(p => p.AccessToken == token && p.IsBlocked == false);
            if (!exists)
            {
                SetUnauthorized(context);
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

    private static async Task<bool> IsValidAndActualExternalLink(PSDatabaseContext context, string ticket)
    {
        if (context == null)
            return false;

        // Runs as one AnyAsync query. The link must be enabled, hold exactly this ticket, and be
        // either unlimited or have a DateLimit strictly after the current UTC time, so a link
        // expiring at this instant is rejected.
        var valid = await context.ExternalLinks.AnyAsync(p =>
            p.IsEnabled &&
            p.Ticket == ticket &&
            (p.IsDateLimited == false || p.DateLimit > DateTime.UtcNow));
        return valid;
    }
}
