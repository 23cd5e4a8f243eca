// Stand-in for the licence entities of the QLicenseCore licensing library (not served by any registry).
namespace QLicenseCore.Entities.Impl;

/// <summary>
/// Fields shared by the licence kinds: the licence id, its term, concurrency and kind.
/// </summary>
public abstract class UserLicenseBase
{
    public string ID { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime StopDate { get; set; }
    public bool IsConcurrent { get; set; }
    public PMLicenseTypes PMLicenseType { get; set; }
}

public class PSUserLicense : UserLicenseBase;

public class PMUserLicense : UserLicenseBase;

public class TMUserLicense : UserLicenseBase
{
    public TaskMonitorType TaskMonitorType { get; set; }
}
