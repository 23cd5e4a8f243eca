/*
 * Turns an identity user, its roles and a report switch into an array of claims.
 */
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using WelveLia.Infrastructure.Identity;

namespace WelveLia.Infrastructure.Extensions;

public static class ApplicationUserExtensions
{
    public static Claim[] ToClaims(this ApplicationUser user, IEnumerable<string> roles, bool report = false)
    {
        // All roles share one Role claim, joined by commas (e.g. "Admin,User"); Report holds
        // "true" or "false".
        return
        [
            new Claim(ClaimTypes.NameIdentifier, user.Id),
            new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
            new Claim(ClaimTypes.Role, string.Join(',', roles)),
            new Claim(ClaimTypes.Name, user.UserName ?? string.Empty),
            new Claim("Report", report.ToString().ToLower()),
        ];
    }
}
