using System.Security.Claims;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.UserAuth;

public static class AdminClaimsExtensions
{
    /// <summary>True when the comma-joined Role claim holds "Admin".</summary>
    public static bool IsAdmin(this ClaimsPrincipal user) => new UserDto(user).IsAdmin;
}
