using System.Security.Claims;
using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Helpers;

/// <summary>
/// A ticket (a token issued for a shared link or report, not for a user) carries the name
/// "TicketUser" and no user id.
/// </summary>
public static class TicketUserHelper
{
    public const string TicketUserName = "TicketUser";

    public static bool IsTicketUser(ClaimsPrincipal user) => user.Identity?.Name == TicketUserName;

    /// <summary>A ticket opens maps for reading only.</summary>
    public static bool IsResourceAccessible(AccessRuleResourceType resourceType, AccessRole role) =>
        resourceType == AccessRuleResourceType.Map && AccessRole.Reader.HasFlag(role);
}
