using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// A personal access token; only its hash is stored. It starts Active.
/// </summary>
public class PersonalAccessToken
{
    public Guid Id { get; set; }
    public string UserId { get; set; }
    public string CreatorId { get; set; }
    public string TokenHash { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime ExpirationDate { get; set; }
    public PersonalAccessTokenStatus Status { get; set; } = PersonalAccessTokenStatus.Active;

    public void Revoke() => Status = PersonalAccessTokenStatus.Revoked;
}
