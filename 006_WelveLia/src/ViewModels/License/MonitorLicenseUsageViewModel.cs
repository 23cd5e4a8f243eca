/*
 * License usage figures, each kept separately for light and dark: monitor counts, free, used and
 * blocked license counts, and optional start and end dates.
 */
namespace WelveLia.ViewModels.License;

public class MonitorLicenseUsageViewModel
{
    public string Type { get; set; }

    public int LightMonitorCount { get; set; }

    public int DarkMonitorCount { get; set; }

    public int FreeLightLicensesCount { get; set; }

    public int FreeDarkLicensesCount { get; set; }

    public int UsedLightLicensesCount { get; set; }

    public int UsedDarkLicensesCount { get; set; }

    public int BlockedLightLicensesCount { get; set; }

    public int BlockedDarkLicensesCount { get; set; }

    /// <summary>
    /// Nullable, so an unset date stays distinct from any real date.
    /// </summary>
    public DateTime? StartDateLight { get; set; }

    public DateTime? StartDateDark { get; set; }

    public DateTime? EndDateLight { get; set; }

    public DateTime? EndDateDark { get; set; }
}
