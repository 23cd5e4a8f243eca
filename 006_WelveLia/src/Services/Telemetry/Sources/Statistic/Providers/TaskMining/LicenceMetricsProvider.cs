/*
 * Reports Task Mining light licence usage and whether an analytics link is set, reading the
 * settings service and then the licence service.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class LicenceMetricsProvider : IAnalyticMetricsProvider<LicenceMetrics>, IScopedService
{
    private ISettingsService _settingsService;
    private ITMLicensesService _tmLicencesService;

    public LicenceMetricsProvider(ISettingsService settingsService, ITMLicensesService tmLicencesService)
    {
        _settingsService = settingsService;
        _tmLicencesService = tmLicencesService;
    }

    public async Task<LicenceMetrics> GetMetrics(CancellationToken token)
    {
        var settings = await _settingsService.GetTaskMonitorSettings();
        // BiUrlConfigured needs the AnalyticUrl key, a non-null entry and a non-empty Value, so a
        // key with an empty value reads as not configured.
        var biUrlConfigured = settings.Setting.TryGetValue("AnalyticUrl", out var biUrl);
        var allTmLicences = await _tmLicencesService.GetMonitorLicenseUsageByTypes();

        // Takes the first licence whose light period strictly contains the current local time; if
        // several overlap, the service's order decides, and if none matches, both counts are 0.
        var actualLightLicenceInfo = allTmLicences
            .FirstOrDefault(x =>
                x.StartDateLight < DateTime.Now &&
                x.EndDateLight > DateTime.Now
            );

        return new LicenceMetrics
        {
            TotalLicenceCount = actualLightLicenceInfo?.LightMonitorCount ?? 0,
            DialogAssignedLicenceCount = actualLightLicenceInfo?.UsedLightLicensesCount ?? 0,
            BiUrlConfigured = biUrlConfigured && biUrl != null && !string.IsNullOrEmpty(biUrl.Value),
        };
    }
}
