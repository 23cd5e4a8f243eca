/*
 * Nested task mining section that groups eight sub-blocks and a read-only list of per-epoch
 * process search results. Every member is settable and stays null unless assigned.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class TaskMiningBlock
{
    public TaskMiningSettingsMetrics Settings { get; set; }
    public TaskMiningEventsMetrics Events { get; set; }
    public TaskMiningOperationsMetrics Operations { get; set; }
    public TaskMiningProcessesMetrics Processes { get; set; }
    public TaskMiningEmployeesMetrics Employees { get; set; }
    public TaskMiningAutomationMetrics Automation { get; set; }
    public ModelHealthMetrics ModelHealth { get; set; }
    public TaskMiningFunnelMetrics Funnel { get; set; }
    public IReadOnlyList<NewProcessSearchMetrics> EpochMetrics { get; set; }
}
