namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Ручная разметка: аналитика по сериям и их журналам диалога.
/// </summary>
public class ManualMarkupSeriesMetrics
{
    /// <summary>Всего серий.</summary>
    public int CountSeriesTotal { get; set; }

    /// <summary>Распределение серий по статусу.</summary>
    public Dictionary<string, int> SeriesByStatus { get; set; }

    /// <summary>Распределение серий по источнику.</summary>
    public Dictionary<string, int> SeriesByOrigin { get; set; }

    /// <summary>Длительность серий в днях.</summary>
    public DepthMetrics SeriesDurationDays { get; set; }

    /// <summary>Всего журналов диалогов.</summary>
    public int TotalLogsDialogue { get; set; }

    /// <summary>Журналов диалогов на серию.</summary>
    public DepthMetrics LogsPerSeries { get; set; }

    /// <summary>Уникальные пользователи, создавшие серии за период.</summary>
    public int? SeriesCreatedUniqueUsers { get; set; }
}
