
/*
 * Groups license usage entries into three read-only collections; the task-mining one holds
 * monitor-specific usage entries.
 */
namespace WelveLia.ViewModels.License;

public record AllLicenseUsagesViewModel(
    IReadOnlyCollection<LicenseUsageViewModel> WelveLiaLicenses,
    IReadOnlyCollection<MonitorLicenseUsageViewModel> TaskMiningLicenses,
    IReadOnlyCollection<LicenseUsageViewModel> ProcessMiningLicenses
);
