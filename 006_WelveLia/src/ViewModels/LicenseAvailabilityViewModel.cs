/*
 * Reports available and total license counts for one role name.
 */
namespace WelveLia.ViewModels;

public class LicenseAvailabilityViewModel
{
    public string RoleName { get; set; } = null!;
    public int AvailableLicensesCount { get; set; }
    public int TotalLicensesCount { get; set; }
}
