namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// A user's session opened by a token: client, device and address, start and end.
/// </summary>
public class UserSession
{
    public Guid Id { get; set; }
    public int? UserTokenId { get; set; }
    public UserToken? UserToken { get; set; }
    public string? UserId { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool IsBlocked { get; set; }
    public string? WebClient { get; set; }
    public string? Device { get; set; }
    public string? IpAddress { get; set; }

    /// <summary>Ends the session at <paramref name="at"/> and blocks it.</summary>
    public void Lock(DateTime at)
    {
        IsBlocked = true;
        CompletedAt = at;
    }
}
