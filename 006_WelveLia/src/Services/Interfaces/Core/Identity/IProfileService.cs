using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>
/// Both members identify the user from the ClaimsPrincipal rather than from an id, so pass the
/// current request's principal.
/// </summary>
public interface IProfileService
{
    /// <summary>
    /// Updates logged in user avatar
    /// </summary>
    Task<string> UpdateAvatarAsync(IFormFile avatar, ClaimsPrincipal userPrincipal, CancellationToken cancellationToken);

    /// <summary>
    /// Updates logged in user name
    /// </summary>
    Task UpdateDisplayNameAsync(string displayName, ClaimsPrincipal userPrincipal, CancellationToken cancellationToken);
}
