namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Ручная разметка: агрегаты по проектам.
/// </summary>
public class ManualMarkupProjectsMetrics
{
    /// <summary>Всего проектов.</summary>
    public int ProjectsTotal { get; set; }

    /// <summary>Распределение серий на проект.</summary>
    public DepthMetrics SeriesPerProject { get; set; }

    /// <summary>Оцифрованные проекты.</summary>
    public int ProjectsDigitized { get; set; }

    /// <summary>Проекты, экспортированные в карту процессов.</summary>
    public int ProjectsExportedToMap { get; set; }
}
