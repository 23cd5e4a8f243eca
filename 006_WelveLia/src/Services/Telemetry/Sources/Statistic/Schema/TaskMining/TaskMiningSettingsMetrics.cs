namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Настройки обучения: текущие значения конфигурации + выполненные в период эпохи переобучения.
/// </summary>
public class TaskMiningSettingsMetrics
{
    /// <summary>Исключённые приложения — только актуальное на конец периода.</summary>
    public int ExcludedAppsCount { get; set; }

    /// <summary>Выполнено переобучений моделей за период.</summary>
    public int TrainingEpochsTotal { get; set; }

    /// <summary>Устаревание модели — только актуальное на конец периода; null — эпоха не выполнялась.</summary>
    public int? CurrentEpochAgeDays { get; set; }

    /// <summary>Длительность переобучения — оценка нагрузки на сервер.</summary>
    public DepthMetrics TrainingDuration { get; set; }

    /// <summary>0/1, автоматическое переобучение — только актуальное на конец периода.</summary>
    public int AutoTrainingEnabled { get; set; }
}
