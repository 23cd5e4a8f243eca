/*
 * Join record for one period during which a monitor license was attached to a task recorder. The
 * period runs from ActivationDate to an optional DeactivateDate.
 */
namespace WelveLia.Domain.Core.Licensing.Entity;

public class MonitorLicenseHistory {
    [Key]
    public long Id { get; set; }

    public string HistoryMonitorName { get; set; } = null!;

    public int LicenseId { get; set; }

    public MonitorLicense License { get; set; } = null!;

    public int MonitorId { get; set; }

    public TaskRecorder.Entities.TaskRecorder Monitor { get; set; } = null!;

    public DateTime ActivationDate { get; set; }

    public DateTime? DeactivateDate { get; set; }
}
