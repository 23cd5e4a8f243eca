/*
 * Summarizes one license type: optional start and end dates, free, used, blocked and total counts,
 * and whether licenses are concurrent. TotalCount is set on its own, not computed from the other
 * counts.
 */
namespace WelveLia.ViewModels;

public class LicenseUsageViewModel
{
    public string Type { get; set; } = null!;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int FreeLicensesCount { get; set; }
    public int UsedLicensesCount { get; set; }
    public int BlockedLicensesCount { get; set; }
    public int TotalCount { get; set; }
    public bool IsConcurrent { get; init; }
}
