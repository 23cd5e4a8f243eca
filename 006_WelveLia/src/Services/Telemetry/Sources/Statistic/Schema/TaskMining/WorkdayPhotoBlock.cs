/*
 * Groups workday photo metrics for worktime, programs and employees, each null until assigned.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class WorkdayPhotoBlock
{
    public WorkdayWorktimeMetrics Worktime { get; set; }
    public WorkdayProgramsMetrics Programs { get; set; }
    public WorkdayEmployeesMetrics Employees { get; set; }
}
