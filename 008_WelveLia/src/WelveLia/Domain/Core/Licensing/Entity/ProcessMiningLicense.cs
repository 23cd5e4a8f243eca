using System.Linq.Expressions;
using WelveLia.Domain.Core.Licensing.Interface;
using QLicenseCore;

namespace WelveLia.Domain.Core.Licensing.Entity;

/// <summary>
/// An uploaded process-mining licence; each active one allows one AI business process.
/// </summary>
public class ProcessMiningLicense : IEntityLicense, ILicenseBlockUntil
{
    [Key]
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? LicenseFile { get; set; }
    public string? LicenseUID { get; set; }
    public string? LicenseHash { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? BlockedUntil { get; set; }
    public PMLicenseTypes LicenseType { get; set; }
    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Active at a moment: status Active, the moment within StartDate..EndDate (both included) and
    /// no block lasting to that moment. Translatable to SQL.
    /// </summary>
    public static Expression<Func<ProcessMiningLicense, bool>> ActiveAt(DateTime moment) => l =>
        l.LicenseStatus == LicenseStatus.Active && l.StartDate <= moment && l.EndDate >= moment
        && (l.BlockedUntil == null || l.BlockedUntil < moment);

    public bool IsActive(DateTime now) => ActiveAt(now).Compile()(this);
}
