namespace WelveLia.SerializationTypes;

/// <summary>
/// What a licence upload did: counts by licence kind, the licences that were not loaded and why.
/// </summary>
public class LicenseUploadResult
{
    public bool IsUploadSuccessful { get; set; }
    public string? ErrorMessage { get; set; }
    public int LoadedLicensesCount { get; set; }
    public int UnloadedLicensesCount { get; set; }
    public int BaseLicensesCount { get; set; }
    public int ProLicensesCount { get; set; }
    public int DarkMonitorCount { get; set; }
    public int LightMonitorCount { get; set; }
    public int ProcessMiningCount { get; set; }
    public List<UploadedProcessMiningLicense> ProcessMiningLicenses { get; set; } = [];
}

public record UploadedProcessMiningLicense(string? LicenseUID, DateTime StartDate, DateTime EndDate);
