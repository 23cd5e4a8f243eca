/*
 * Employee coverage: the covered count and its ratio, the department count, and three
 * distributions per employee.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Сотрудники.
/// </summary>
public class TaskMiningEmployeesMetrics
{
    /// <summary>Охваченные сотрудники и их доля.</summary>
    public int EmployeesCovered { get; set; }
    /// <summary>
    /// Nullable, unlike EmployeesCovered, so the ratio can be absent even when the count is set.
    /// </summary>
    public double? EmployeesCoveredRatio { get; set; }
    public DepthMetrics ProcessesPerEmployee { get; set; }
    public DepthMetrics RoutineOpsPerEmployeeDay { get; set; }
    public DepthMetrics WorkingDaysPerEmployee { get; set; }

    /// <summary>Уникальные подразделения.</summary>
    public int DepartmentsCovered { get; set; }
}
