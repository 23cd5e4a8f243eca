/*
 * Wraps one permission string as an ASP.NET Core authorization requirement; the constructor sets
 * it and nothing outside the class can change it.
 */
using Microsoft.AspNetCore.Authorization;

namespace WelveLia.Infrastructure.Auth.Policies;

public class PermissionRequirement : IAuthorizationRequirement
{
    public string Permission { get; private set; }

    public PermissionRequirement(string permission)
    {
        Permission = permission;
    }
}
