namespace WelveLia.ViewModels.License;

/// <summary>
/// One activation of a licence (a user's or a recorder's): who held it, from when, until the
/// licence ends and when it was taken back.
/// </summary>
public class LicenseActivationHistoryDetailed
{
    public long Id { get; set; }
    public int LicenseId { get; set; }
    public string TargetName { get; set; }
    public DateTime ActivationDate { get; set; }
    public DateTime EndLicenseDate { get; set; }
    public DateTime? DeactivateDate { get; set; }
    public string LicenseType { get; set; }
}
