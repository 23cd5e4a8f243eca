/*
 * Resolves lists of user ids from the Identity tables by narrowing one source with a PolicyFilter:
 * role rows joined to user-role links, user rows, or "Groups" user claims. Each method stacks
 * Where clauses on an IQueryable, so all criteria combine with AND and the database runs one query
 * at ToListAsync. An empty string or empty list in the filter skips that criterion, and a filter
 * with nothing set returns every user id from the source, duplicates included.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Models;

namespace WelveLia.Helpers;

public static class ApplyOperatorHelper
{
    public static async Task<List<string>> ApplyUserRolesOperator(PolicyFilter filter, PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        var roles = dbContext.Roles;
        var userRoles = dbContext.UserRoles;

        // The join yields one row per user-role link, so a user holding two matching roles shows
        // up twice in the result; no Distinct is applied.
        var list = roles.Join(userRoles,
            role => role.Id,
            userRole => userRole.RoleId,
            (role, userRole) => new { userRole.UserId, RoleId = role.Id, RoleNormalizedName = role.NormalizedName });
            
        // The text operators test NormalizedName, not the display name. Example: Contains "ADMIN"
        // plus NotStartsWith "SUPER" keeps "ADMIN" and "SYSADMIN" but drops "SUPERADMIN".
        if (!string.IsNullOrEmpty(filter.Contains))
        {
            list = list.Where(x => x.RoleNormalizedName.Contains(filter.Contains));
        }

        if (!string.IsNullOrEmpty(filter.NotContains))
        {
            list = list.Where(x => !x.RoleNormalizedName.Contains(filter.NotContains));
        }

        if (!string.IsNullOrEmpty(filter.StartsWith))
        {
            list = list.Where(x => x.RoleNormalizedName.StartsWith(filter.StartsWith));
        }

        if (!string.IsNullOrEmpty(filter.NotStartsWith))
        {
            list = list.Where(x => !x.RoleNormalizedName.StartsWith(filter.NotStartsWith));
        }

        if (!string.IsNullOrEmpty(filter.EndsWith))
        {
            list = list.Where(x => x.RoleNormalizedName.EndsWith(filter.EndsWith));
        }

        if (!string.IsNullOrEmpty(filter.NotEndsWith))
        {
            list = list.Where(x => !x.RoleNormalizedName.EndsWith(filter.NotEndsWith));
        }

        // Unlike the text operators, Equal and NotEqual match role ids, not names.
        if (filter.Equal.Count > 0)
        {
            list = list.Where(x => filter.Equal.Contains(x.RoleId));
        }

        if (filter.NotEqual.Count > 0)
        {
            list = list.Where(x => !filter.NotEqual.Contains(x.RoleId));
        }

        // Only here does the query run; no match gives an empty list.
        var result = await list.Select(x => x.UserId).ToListAsync(cancellationToken);

        return result;
    }

    public static async Task<List<string>> ApplyUsersOperator(PolicyFilter filter, PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        // AsQueryable types the variable as IQueryable so each Where result can be assigned back
        // to it.
        var users = dbContext.Users.AsQueryable();
        if (!string.IsNullOrEmpty(filter.Contains))
        {
            users = users.Where(user => user.UserName.Contains(filter.Contains));
        }

        if (!string.IsNullOrEmpty(filter.NotContains))
        {
            users = users.Where(user => !user.UserName.Contains(filter.NotContains));
        }

        if (!string.IsNullOrEmpty(filter.StartsWith))
        {
            users = users.Where(user => user.UserName.StartsWith(filter.StartsWith));
        }

        if (!string.IsNullOrEmpty(filter.NotStartsWith))
        {
            users = users.Where(user => !user.UserName.StartsWith(filter.NotStartsWith));
        }

        if (!string.IsNullOrEmpty(filter.EndsWith))
        {
            users = users.Where(user => user.UserName.EndsWith(filter.EndsWith));
        }

        if (!string.IsNullOrEmpty(filter.NotEndsWith))
        {
            users = users.Where(user => !user.UserName.EndsWith(filter.NotEndsWith));
        }

        // Equal and NotEqual match user ids, while the text operators above match UserName.
        if (filter.Equal.Count > 0)
        {
            users = users.Where(user => filter.Equal.Contains(user.Id));
        }

        if (filter.NotEqual.Count > 0)
        {
            users = users.Where(user => !filter.NotEqual.Contains(user.Id));
        }

        var result = await users.Select(user => user.Id).ToListAsync(cancellationToken);

        return result;
    }

    public static async Task<List<string>> ApplyUserGroupsOperator(PolicyFilter filter, PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        // Only claims whose type is exactly "Groups" are considered; the claim value holds the
        // group and every operator below tests it.
        var users = dbContext.UserClaims.AsQueryable()
            .Where(x => x.ClaimType == "Groups");

        if (!string.IsNullOrEmpty(filter.Contains))
        {
            users = users.Where(user => user.ClaimValue.Contains(filter.Contains));
        }

        if (!string.IsNullOrEmpty(filter.NotContains))
        {
            users = users.Where(user => !user.ClaimValue.Contains(filter.NotContains));
        }

        if (!string.IsNullOrEmpty(filter.StartsWith))
        {
            users = users.Where(user => user.ClaimValue.StartsWith(filter.StartsWith));
        }

        if (!string.IsNullOrEmpty(filter.NotStartsWith))
        {
            users = users.Where(user => !user.ClaimValue.StartsWith(filter.NotStartsWith));
        }

        if (!string.IsNullOrEmpty(filter.EndsWith))
        {
            users = users.Where(user => user.ClaimValue.EndsWith(filter.EndsWith));
        }

        if (!string.IsNullOrEmpty(filter.NotEndsWith))
        {
            users = users.Where(user => !user.ClaimValue.EndsWith(filter.NotEndsWith));
        }

        if (filter.Equal.Count > 0)
        {
            // Here Equal matches whole claim values, not ids as in the other two methods.
            users = users.Where(user => filter.Equal.Contains(user.ClaimValue));
        }

        if (filter.NotEqual.Count > 0)
        {
            users = users.Where(user => !filter.NotEqual.Contains(user.ClaimValue));
        }

        // A user with several matching group claims appears once per claim.
        var result = await users.Select(user => user.UserId).ToListAsync(cancellationToken);

        return result;
    }
}
