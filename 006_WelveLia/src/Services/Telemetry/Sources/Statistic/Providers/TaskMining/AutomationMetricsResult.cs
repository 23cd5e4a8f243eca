using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

/// <summary>
/// Результат метрик автоматизации и воронки отчета Task Mining.
/// </summary>
public class AutomationMetricsResult
{
    /// <summary>
    /// Метрики автоматизации: кандидаты на автоматизацию и RPA-спека.
    /// </summary>
    public TaskMiningAutomationMetrics Automation { get; set; } = new();

    /// <summary>
    /// Метрики воронки процесса: Processes → Candidates → RPA/Map экспорты.
    /// </summary>
    public TaskMiningFunnelMetrics Funnel { get; set; } = new();
}
