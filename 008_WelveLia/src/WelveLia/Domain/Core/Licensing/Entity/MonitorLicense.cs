/*
 * Entity for a license file used by a task monitor. It holds the license identity, a start and end
 * date, a hash, its type and status, and an optional block-until time. It also has a nullable link
 * to the task recorder the license is assigned to, plus that assignment history.
 */
using WelveLia.Domain.Core.Licensing.Interface;
using WelveLia.Domain.TaskRecorder.Entities;
using QLicenseCore;

namespace WelveLia.Domain.Core.Licensing.Entity;

public class MonitorLicense : IEntityLicense, ILicenseBlockUntil {
    [Key]
    public int Id { get; set; }

    public string? Name { get; set; }
    public string? LicenseFile { get; set; }
    public string? LicenseUID { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? BlockedUntil { get; set; }
    public string? LicenseHash { get; set; }
    public PMLicenseTypes LicenseType { get; set; }
    public LicenseStatus LicenseStatus { get; set; }
    public TaskMonitorType Type { get; set; }
    /// <summary>
    /// Nullable foreign key: when it is null, no task recorder is linked.
    /// </summary>
    public int? TaskRecorderId { get; set; }
    public TaskRecorder.Entities.TaskRecorder TaskRecorder { get; set; }
    public List<MonitorLicenseHistory>? LicenseHistories { get; set; }
}
