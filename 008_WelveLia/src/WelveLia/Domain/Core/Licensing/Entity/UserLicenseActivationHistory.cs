namespace WelveLia.Domain.Core.Licensing.Entity;

/// <summary>
/// One period a user held a licence; EndDate is null while it lasts.
/// </summary>
public class UserLicenseActivationHistory
{
    [Key]
    public int Id { get; set; }
    public string? UserId { get; set; }
    public DateTime ActivationDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int UserLicenseId { get; set; }
    public UserLicense UserLicense { get; set; } = null!;
}
