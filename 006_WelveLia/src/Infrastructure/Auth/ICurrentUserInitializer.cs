/*
 * Sets the current user either from a claims principal or from a bare user id.
 */
using System.Security.Claims;

namespace WelveLia.Infrastructure.Auth;

public interface ICurrentUserInitializer
{
    void SetCurrentUser(ClaimsPrincipal user);

    void SetCurrentUserId(string userId);
}
