/*
 * Record of user, role and group data; only UserId defaults to empty, the rest start null, and
 * GroupIds is one string.
 */
namespace WelveLia.Application.DTOs.Core.Identity;

public record UserRoleGroupDto
{
    public string UserId { get; set; } = string.Empty;
    public string RoleId { get; set; }
    public string UserName { get; set; }
    public string GroupIds { get; set; }
    public string Department { get; set; }
    public string Position { get; set; }
}
