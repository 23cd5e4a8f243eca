using WelveLia.Application.DTOs.Core.Permission;

namespace WelveLia.ViewModels.User;

/// <summary>A user's profile card: account, role, groups, directory link, permissions and licence.</summary>
public class UserProfileDto : WelveLia.Application.DTOs.Core.Identity.IHasAvatarUrl
{
    public string Id { get; set; }
    public string? UserName { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
    public string? Role { get; set; }
    public bool Inactive { get; set; }
    public int[] Groups { get; set; } = [];
    public bool IsAd { get; set; }
    public string? AdId { get; set; }
    public string? AdDirectory { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public string? ModifiedBy { get; set; }
    public PermissionKeys? Permissions { get; set; }
    public string[] LoginProviders { get; set; } = [];
    public string? LicenseType { get; set; }
}
