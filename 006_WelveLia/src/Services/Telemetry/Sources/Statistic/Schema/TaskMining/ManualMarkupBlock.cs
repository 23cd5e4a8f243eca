/*
 * Groups the manual markup aggregates for projects and for series. Both stay null until assigned.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Обёртка ручной разметки.
/// </summary>
public class ManualMarkupBlock
{
    public ManualMarkupProjectsMetrics Projects { get; set; }
    public ManualMarkupSeriesMetrics Series { get; set; }
}
