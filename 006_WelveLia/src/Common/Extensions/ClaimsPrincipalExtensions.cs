using WelveLia.Application.DTOs.Core.Identity;
using System.Security.Claims;

namespace WelveLia.Common.Extensions;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// Creates a <see cref="ShortUserDto"/> from the claims of a <see cref="ClaimsPrincipal"/>.
    /// </summary>
    /// <param name="principal">The claims principal that needs to be transformed.</param>
    public static string GetUserId(this ClaimsPrincipal principal) => principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? string.Empty;

    public static ShortUserDto? ToShortUserDto(this ClaimsPrincipal principal)
    {
        var userId = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // Without a NameIdentifier claim no user can be built, so null is returned.
        if (string.IsNullOrEmpty(userId))
        {
            return null;
        }

        // A missing claim falls through Name, then preferred_username, then the id itself. The
        // same value fills both UserName and DisplayName.
        var displayName = principal.FindFirst(ClaimTypes.Name)?.Value
                          ?? principal.FindFirst("preferred_username")?.Value
                          ?? userId;

        return new ShortUserDto
        {
            Id = userId,
            UserName = displayName,
            DisplayName = displayName
        };
    }
}
