/*
 * Holds one epoch-tagged process search result, which stays null until assigned.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class TaskMiningProcessSearchMetrics
{
    public NewProcessSearchMetrics EpochMetrics { get; set; }
}
