namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Проекты и характеристики журналов/мониторов.
/// </summary>
public class ProjectsMetrics
{
    /// <summary>Всего проектов.</summary>
    public int TotalProjectsCount { get; set; }

    /// <summary>Активные проекты (без архивных) — только актуальное на конец периода.</summary>
    public int ActiveProjectsCount { get; set; }

    /// <summary>Архивные проекты — только актуальное на конец периода.</summary>
    public int ArchiveProjectsCount { get; set; }

    /// <summary>Уникальные пользователи, создавшие проекты за период (чтобы оценивать активность рост/спад).</summary>
    public int CreateProjectUniqueUsersCount { get; set; }

    /// <summary>
    /// System.Text.Json emits properties in declaration order, so this Max, Avg, Median, Min
    /// sequence fixes the JSON order. Keep it when adding measures.
    /// </summary>
    public int UniversalLogsMax { get; set; }
    /// <summary>
    /// Avg and Median are ints, so 5 logs over 2 projects, a mean of 2.5, loses its fraction. A 0
    /// can mean no projects or a real zero.
    /// </summary>
    public int UniversalLogsAvg { get; set; }
    public int UniversalLogsMedian { get; set; }
    public int UniversalLogsMin { get; set; }

    /// <summary>Журналов диалогов на проект.</summary>
    public int DialogLogsMax { get; set; }
    public int DialogLogsAvg { get; set; }
    public int DialogLogsMedian { get; set; }
    public int DialogLogsMin { get; set; }

    /// <summary>Мониторов на проект — только актуальное на конец периода.</summary>
    public int ProjectRecordersMax { get; set; }
    public int ProjectRecordersAvg { get; set; }
    public int ProjectRecordersMedian { get; set; }
    public int ProjectRecordersMin { get; set; }

    /// <summary>Активностей на проект — только актуальное на конец периода.</summary>
    public int ProjectActionsMax { get; set; }
    public int ProjectActionsAvg { get; set; }
    public int ProjectActionsMedian { get; set; }
    public int ProjectActionsMin { get; set; }

    /// <summary>Найдено процессов на проект.</summary>
    public int FoundProcessesMax { get; set; }
    public int FoundProcessesAvg { get; set; }
    public int FoundProcessesMedian { get; set; }
    public int FoundProcessesMin { get; set; }
}
