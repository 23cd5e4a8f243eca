namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Серии журналов диалогов.
/// </summary>
public class SeriesMetrics
{
    public int TotalSeriesCount { get; set; }

    /// <summary>Всего журналов диалогов.</summary>
    public int TotalDialogLogsCount { get; set; }

    public int LogsPerSeriesMax { get; set; }
    /// <summary>
    /// Int average and median drop fractions: 5 logs over 2 series is 2.5 but is stored as a whole
    /// number.
    /// </summary>
    public int LogsPerSeriesAvg { get; set; }
    public int LogsPerSeriesMedian { get; set; }
    public int LogsPerSeriesMin { get; set; }

    /// <summary>Уникальные пользователи, создавшие серии за период (чтобы оценивать активность рост/спад).</summary>
    public int CreateSeriesUniqueUsersCount { get; set; }
}
