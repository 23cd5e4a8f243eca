using WelveLia.Domain.Core.Licensing.Interface;
using QLicenseCore;

namespace WelveLia.Domain.Core.Licensing.Entity;

/// <summary>
/// An uploaded user licence, the users it is given to and its activation history.
/// </summary>
public class UserLicense : IEntityLicense, ILicenseBlockUntil
{
    [Key]
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? LicenseFile { get; set; }
    public string? LicenseUID { get; set; }
    public string? LicenseHash { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? BlockedUntil { get; set; }
    /// <summary>Blocks the licence until <paramref name="until"/>.</summary>
    public void Lock(DateTime until) => BlockedUntil = until;
    public bool IsConcurrent { get; set; }
    public PMLicenseTypes LicenseType { get; set; }
    public LicenseStatus LicenseStatus { get; set; }
    public List<UserLicenseRelationship> UserLicenseRelationships { get; set; } = [];
    public List<UserLicenseActivationHistory> UserLicenseActivationHistories { get; set; } = [];
}
