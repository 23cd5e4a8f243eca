/*
 * Response carrying a single boolean flag, HasActiveDarkLicenses, for migration status.
 */
namespace WelveLia.ViewModels;

public class TaskMonitorMigrationStatusResponse
{
    public bool HasActiveDarkLicenses { get; set; }
}
