/*
 * Holds the user id and role set for an AI session and converts them into a UserDto, giving null
 * until a non-empty id has been set.
 */
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Authenticated user identity for MAF tool execution.</summary>
public sealed class AiSessionUserContext
{
    public Guid? UserId { get; private set; }
    public string? UserRole { get; private set; }
    public bool HasUser => UserId is not null && UserId != Guid.Empty;

    public void Set(Guid userId, string? userRole)
    {
        UserId = userId;
        UserRole = userRole;
    }

    public UserDto? ToUserDto()
    {
        return HasUser && UserId is { } value ? BuildUserDto(value, UserRole) : null;
    }

    public static UserDto BuildUserDto(Guid userId, string? userRole)
    {
        // A null or blank role becomes "Basic"; only the exact, case-sensitive "Admin" maps to the
        // admin category, and any other role gets a null category.
        var role = string.IsNullOrWhiteSpace(userRole) ? "Basic" : userRole!;
        var category = role switch
        {
            "Admin" => UserCategory.Admin,
            _ => (UserCategory?)null
        };

        return new UserDto(userId, category, role);
    }
}
