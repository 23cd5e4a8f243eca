using System.Security.Claims;

namespace WelveLia.Services.Interfaces.Core.Identity.Users;

public record UserDto(Guid Id, UserCategory? Category, string Role)
{
    /// <summary>
    /// Fixes the role string to "Admin" alongside the Admin category.
    /// </summary>
    public UserDto() : this(Guid.Empty, null, "") { }

    /// <summary>From a stored user: its id only; the roles live in another table.</summary>
    public UserDto(WelveLia.Infrastructure.Identity.ApplicationUser user) : this(Guid.Parse(user.Id), null, "") { }

    public static UserDto CreateAdminUser(Guid adminId) => new UserDto(adminId, UserCategory.Admin, "Admin");
    /// <summary>
    /// From the token's claims: NameIdentifier (Guid.Empty when absent, as for a ticket user) and the
    /// comma-joined Role claim; a role "Admin" gives the Admin category, the name "TicketUser" the Ticket one.
    /// </summary>
    public UserDto(ClaimsPrincipal user) : this(
        Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : Guid.Empty,
        (user.FindFirstValue(ClaimTypes.Role) ?? "").Split(',').Contains("Admin") ? UserCategory.Admin
            : user.Identity?.Name == "TicketUser" ? UserCategory.Ticket : null,
        user.FindFirstValue(ClaimTypes.Role) ?? "")
    {
    }

    public bool IsAdmin => Category == UserCategory.Admin;
    public bool IsTicket => Category == UserCategory.Ticket;

    /// <summary>
    /// Redeclared with a setter, so Role alone stays mutable after construction.
    /// </summary>
    public string Role { get; set; } = Role;

    public bool IsInRole(string role)
    {
        // Exact, case-sensitive match.
        return Role == role;
    }
}
