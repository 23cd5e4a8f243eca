/*
 * Licence counts: a total, plus Dialog and Dark counts with their assigned numbers. No code here
 * ties the per-kind counts to the total.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class LicenceMetrics
{
    public int TotalLicenceCount { get; set; }
    public int DialogLicenceCount { get; set; }
    public int DarkLicenceCount { get; set; }
    public int DialogAssignedLicenceCount { get; set; }
    public int DarkAssignedLicenceCount { get; set; }

    /// <summary>
    /// Настроен ли адрес сервиса Business Intelligence.
    /// </summary>
    public bool BiUrlConfigured { get; set; }
}
