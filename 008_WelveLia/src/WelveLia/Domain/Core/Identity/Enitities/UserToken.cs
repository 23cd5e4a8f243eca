using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// An access/refresh token pair issued to a user at login; a blocked token is no longer accepted.
/// </summary>
public class UserToken
{
    public int Id { get; set; }
    public string? UserId { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime EntryDate { get; set; }
    public bool IsBlocked { get; set; }
    public AuthenticationType AuthenticationType { get; set; }
    public UserSession? UserSession { get; set; }
}
