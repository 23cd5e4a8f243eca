namespace WelveLia.Domain.Core.Licensing.Entity;

/// <summary>
/// Gives a user licence to one user.
/// </summary>
public class UserLicenseRelationship
{
    [Key]
    public int Id { get; set; }
    public string? UserId { get; set; }
    public int UserLicenseId { get; set; }
    public UserLicense UserLicense { get; set; } = null!;
}
