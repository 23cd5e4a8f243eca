
namespace WelveLia.Services.Interfaces.Core.Identity.Users;

public record UserDto(Guid Id, UserCategory? Category, string Role)
{
    /// <summary>
    /// Fixes the role string to "Admin" alongside the Admin category.
    /// </summary>
    public static UserDto CreateAdminUser(Guid adminId) => new UserDto(adminId, UserCategory.Admin, "Admin");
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
