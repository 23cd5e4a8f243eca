/*
 * Gathers analytic metrics from fourteen typed providers, together with the license id, app
 * version and current time, into one TaskMiningMetrics object and writes it as indented snake_case
 * JSON to a stream the caller supplies. LoadMetrics awaits the providers one after another, all
 * sharing the caller's cancellation token. Three results (task mining showcase, automation and the
 * new process search list) are merged into a single TaskMiningBlock rather than stored as they
 * are. Name and Extension identify what the source produces, and the static serializer options fix
 * the JSON shape.
 */
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Helpers;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WelveLia.Services.Telemetry.Sources.Statistic;

/// <summary>
/// Holds no per-call state beyond its injected providers, so each LoadMetrics call builds a fresh
/// snapshot.
/// </summary>
internal sealed class TmStatisticMetricsSource : IAnalyticMetricsSource, IScopedService
{
    private readonly IDateTimeProvider dateTimeProvider;
    private readonly ILicenseConfigProvider licenseProvider;
    private readonly IAnalyticMetricsProvider<DigitizationMetrics> digitizationMetricsProvider;
    private readonly IAnalyticMetricsProvider<LicenceMetrics> licenceMetricsProvider;
    private readonly IAnalyticMetricsProvider<LogMarkupMetrics> logMarkupMetricsProvider;
    private readonly IAnalyticMetricsProvider<ProcessSearchMetrics> processSearchMetricsProvider;
    private readonly IAnalyticMetricsProvider<ProjectsMetrics> projectsMetricsProvider;
    private readonly IAnalyticMetricsProvider<RecordersMetrics> recordersMetricsProvider;
    private readonly IAnalyticMetricsProvider<SeriesMetrics> seriesMetricsProvider;
    private readonly IAnalyticMetricsProvider<WorkingProgramsMetrics> workingProgramsMetricsProvider;
    /// <summary>
    /// This provider's list is not exported at the top level; it becomes TaskMining.EpochMetrics.
    /// </summary>
    private readonly IAnalyticMetricsProvider<List<NewProcessSearchMetrics>> newProcessSearchMetricsProvider;
    private readonly IAnalyticMetricsProvider<MonitorsMetrics> monitorsMetricsProvider;
    /// <summary>
    /// The block this provider returns is not exported as is; LoadMetrics copies some of its
    /// properties into a new TaskMiningBlock alongside automation data.
    /// </summary>
    private readonly IAnalyticMetricsProvider<TaskMiningBlock> taskMiningShowcaseMetricsProvider;
    private readonly IAnalyticMetricsProvider<WorkdayPhotoBlock> workdayPhotoMetricsProvider;
    private readonly IAnalyticMetricsProvider<ManualMarkupBlock> manualMarkupMetricsProvider;
    private readonly IAnalyticMetricsProvider<AutomationMetricsResult> automationMetricsProvider;
    /// <summary>
    /// Written into the export as PeriodDays; the providers here receive only the token, so this
    /// constant does not bound what they read.
    /// </summary>
    private const int PeriodDays = 30;

    public TmStatisticMetricsSource(
        IDateTimeProvider dateTimeProvider, ILicenseConfigProvider licenseProvider,
        IAnalyticMetricsProvider<DigitizationMetrics> digitizationMetricsProvider,
        IAnalyticMetricsProvider<LicenceMetrics> licenceMetricsProvider,
        IAnalyticMetricsProvider<LogMarkupMetrics> logMarkupMetricsProvider,
        IAnalyticMetricsProvider<ProcessSearchMetrics> processSearchMetricsProvider,
        IAnalyticMetricsProvider<ProjectsMetrics> projectsMetricsProvider,
        IAnalyticMetricsProvider<RecordersMetrics> recordersMetricsProvider,
        IAnalyticMetricsProvider<SeriesMetrics> seriesMetricsProvider,
        IAnalyticMetricsProvider<WorkingProgramsMetrics> workingProgramsMetricsProvider,
        IAnalyticMetricsProvider<List<NewProcessSearchMetrics>> newProcessSearchMetricsProvider,
        IAnalyticMetricsProvider<MonitorsMetrics> monitorsMetricsProvider,
        IAnalyticMetricsProvider<TaskMiningBlock> taskMiningShowcaseMetricsProvider,
        IAnalyticMetricsProvider<WorkdayPhotoBlock> workdayPhotoMetricsProvider,
        IAnalyticMetricsProvider<ManualMarkupBlock> manualMarkupMetricsProvider,
        IAnalyticMetricsProvider<AutomationMetricsResult> automationMetricsProvider)
    {
        this.dateTimeProvider = dateTimeProvider;
        this.licenseProvider = licenseProvider;
        this.digitizationMetricsProvider = digitizationMetricsProvider;
        this.licenceMetricsProvider = licenceMetricsProvider;
        this.logMarkupMetricsProvider = logMarkupMetricsProvider;
        this.processSearchMetricsProvider = processSearchMetricsProvider;
        this.projectsMetricsProvider = projectsMetricsProvider;
        this.recordersMetricsProvider = recordersMetricsProvider;
        this.seriesMetricsProvider = seriesMetricsProvider;
        this.workingProgramsMetricsProvider = workingProgramsMetricsProvider;
        this.newProcessSearchMetricsProvider = newProcessSearchMetricsProvider;
        this.monitorsMetricsProvider = monitorsMetricsProvider;
        this.taskMiningShowcaseMetricsProvider = taskMiningShowcaseMetricsProvider;
        this.workdayPhotoMetricsProvider = workdayPhotoMetricsProvider;
        this.manualMarkupMetricsProvider = manualMarkupMetricsProvider;
        this.automationMetricsProvider = automationMetricsProvider;
    }

    /// <summary>
    /// Extension matches the JSON that LoadMetrics writes.
    /// </summary>
    public string Name => "tm_statistic_metrics";
    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        // The clock is read once, before any provider runs, so ExportDate marks when collection
        // started rather than when it finished.
        var now = this.dateTimeProvider.Now;
        var appVersion = AppHelper.GetAppVersion();
        var clientId = this.licenseProvider.GetLicenseUid();
        // These three are awaited up front because their results are split and recombined in the
        // TaskMining block below. If taskMining or automation came back null, reading their
        // properties would throw before anything is serialized.
        var epochMetrics = await this.newProcessSearchMetricsProvider.GetMetrics(cancelToken);
        var taskMining = await this.taskMiningShowcaseMetricsProvider.GetMetrics(cancelToken);
        var automation = await this.automationMetricsProvider.GetMetrics(cancelToken);
        // The remaining providers are awaited one at a time in initializer order. An exception or
        // cancellation from any of them ends the call before a single byte reaches the
        // destination.
        var metrics = new TaskMiningMetrics
        {
            ClientId = clientId,
            AppVersion = appVersion,
            ExportDate = now,
            PeriodDays = PeriodDays,
            DigitizationMetrics = await this.digitizationMetricsProvider.GetMetrics(cancelToken),
            LicenceMetrics = await this.licenceMetricsProvider.GetMetrics(cancelToken),
            LogMarkupMetrics = await this.logMarkupMetricsProvider.GetMetrics(cancelToken),
            ProcessSearchMetrics = await this.processSearchMetricsProvider.GetMetrics(cancelToken),
            ProjectsMetrics = await this.projectsMetricsProvider.GetMetrics(cancelToken),
            RecordersMetrics = await this.recordersMetricsProvider.GetMetrics(cancelToken),
            SeriesMetrics = await this.seriesMetricsProvider.GetMetrics(cancelToken),
            WorkingProgramsMetrics = await this.workingProgramsMetricsProvider.GetMetrics(cancelToken),
            Monitors = await this.monitorsMetricsProvider.GetMetrics(cancelToken),
            TaskMining = new TaskMiningBlock
            {
                Settings = taskMining.Settings,
                Events = taskMining.Events,
                Operations = taskMining.Operations,
                Processes = taskMining.Processes,
                Employees = taskMining.Employees,
                Automation = automation.Automation,
                ModelHealth = taskMining.ModelHealth,
                Funnel = automation.Funnel,
                EpochMetrics = epochMetrics
            },
            WorkdayPhoto = await this.workdayPhotoMetricsProvider.GetMetrics(cancelToken),
            ManualMarkup = await this.manualMarkupMetricsProvider.GetMetrics(cancelToken)
        };

        // Writes directly into the caller's stream and neither rewinds nor disposes it. Properties
        // that are null are left out of the output.
        await JsonSerializer.SerializeAsync(
            destination, metrics, SerializerOptions, cancelToken);
    }

    /// <summary>
    /// Static, so the same options instance is reused across calls. SnakeCaseLower turns ClientId
    /// into client_id and ExportDate into export_date. Enums are written as snake_case names, and
    /// the true argument lets enum values that have no name be written as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, true) }
    };
}
