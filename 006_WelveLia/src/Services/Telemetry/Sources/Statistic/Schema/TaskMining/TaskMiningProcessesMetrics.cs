namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Процессы: карта-каталог на конец периода + реальная работа за период.
/// </summary>
public class TaskMiningProcessesMetrics
{
    /// <summary>Процессов в базе — только актуальное на конец периода.</summary>
    public int ProcessesTotal { get; set; }

    /// <summary>Категорий первого уровня в карте — только актуальное на конец периода.</summary>
    public int ThemesTotal { get; set; }

    /// <summary>Процессов на категорию — только актуальное на конец периода.</summary>
    public DepthMetrics ProcessesPerTheme { get; set; }

    /// <summary>Суммарное рутинное время в часах.</summary>
    public double? RoutineHoursTotal { get; set; }

    /// <summary>Диапазоны рутинности процессов.</summary>
    public Dictionary<string, int> RoutineScoreBuckets { get; set; }

    /// <summary>Вхождений процесса в данных за период.</summary>
    public DepthMetrics OccurrencesPerProcess { get; set; }

    /// <summary>Длительность одного входа в процесс в данных за период.</summary>
    public DepthMetrics DurationPerProcess { get; set; }

    /// <summary>Вариантов на процесс в данных за период.</summary>
    public DepthMetrics VariantsPerProcess { get; set; }

    /// <summary>Распределение процессов по связности за период.</summary>
    public Dictionary<string, int> ConnectivityBuckets { get; set; }

    /// <summary>Сотрудников на процесс в данных за период.</summary>
    public DepthMetrics EmployeesPerProcess { get; set; }

    /// <summary>Ручное наименование процесса — только актуальное на конец периода.</summary>
    public int ProcessesRenamedManually { get; set; }

    // ── Экспорт в карту процессов: за 30 дней и за все время.
    public int? ExportToProcessMap30d { get; set; }
    /// <summary>
    /// Null means unknown, unlike 0, which is a measured absence of exports.
    /// </summary>
    public int? ExportToProcessMapTotal { get; set; }
    /// <summary>
    /// Unique users cannot exceed exports in the same window: 5 exports come from at most 5 users.
    /// </summary>
    public int? ExportToProcessMapUniqueUsers30d { get; set; }
    public int? ExportToProcessMapUniqueUsersTotal { get; set; }

    // ── Открытие деталей варианта: за 30 дней и за все время.
    public int? VariantDetailOpened30d { get; set; }
    /// <summary>
    /// Each 30d figure pairs with a Total; for counts, the 30-day value cannot exceed the all-time
    /// one. The fixed 30-day window is separate from the report's PeriodDays.
    /// </summary>
    public int? VariantDetailOpenedTotal { get; set; }
}
