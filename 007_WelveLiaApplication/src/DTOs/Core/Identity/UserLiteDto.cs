namespace WelveLia.Application.DTOs.Core.Identity;

/// <summary>
/// User projection with id, login name, display name, e-mail and avatar address.
/// </summary>
public class UserLiteDto : IHasAvatarUrl
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string? AvatarUrl { get; set; }
}
