/*
 * Root document of the task mining export: client and version identity, export time, period
 * length, eight required flat blocks and five optional nested blocks.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public readonly struct TaskMiningMetrics
{
    public required string ClientId { get; init; }
    public required string AppVersion { get; init; }
    public required DateTime ExportDate { get; init; }

    /// <summary>Длина окна отчёта в днях — для интерпретации роста в окне разной длины.</summary>
    public required int PeriodDays { get; init; }

    // ── Плоские блоки метрик.
    public required DigitizationMetrics DigitizationMetrics { get; init; }
    /// <summary>
    /// The required modifier only checks that the initializer assigns these members, not that the
    /// values are non-null.
    /// </summary>
    public required LicenceMetrics LicenceMetrics { get; init; }
    public required LogMarkupMetrics LogMarkupMetrics { get; init; }
    public required ProcessSearchMetrics ProcessSearchMetrics { get; init; }
    public required ProjectsMetrics ProjectsMetrics { get; init; }
    public required RecordersMetrics RecordersMetrics { get; init; }
    public required SeriesMetrics SeriesMetrics { get; init; }
    public required WorkingProgramsMetrics WorkingProgramsMetrics { get; init; }

    // ── Вложенные блоки метрик.
    public MonitorsMetrics Monitors { get; init; }

    /// <summary>
    /// Nested blocks are not required, so an initializer may omit them, in which case they stay
    /// null.
    /// </summary>
    public TaskMiningBlock TaskMining { get; init; }
    public WorkdayPhotoBlock WorkdayPhoto { get; init; }
    public ManualMarkupBlock ManualMarkup { get; init; }
    public UiUsageMetrics UiUsage { get; init; }
}
