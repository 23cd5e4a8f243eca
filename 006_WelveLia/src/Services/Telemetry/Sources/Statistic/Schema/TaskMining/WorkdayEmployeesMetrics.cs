/*
 * Holds employee figures: a total, a count without a department and a DepthMetrics spread of
 * employees per department.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining
{
    public class WorkdayEmployeesMetrics
    {
        public int EmployeesTotal { get; set; }
        public int EmployeesWithoutDepartment { get; set; }
        public DepthMetrics EmployeesPerDepartment { get; set; }
    }
}
