/*
 * Holds three id/value string pairs for department, position and employee, and the candidate and
 * link requests inherit all of them.
 */
namespace WelveLia.InputModels.TaskRecorder;

public class OhsEmployeeModel
{
    public string DepartmentId { get; set; }

    public string DepartmentValue { get; set; }

    public string PositionId { get; set; }

    public string PositionValue { get; set; }

    public string EmployeeId { get; set; }

    public string EmployeeValue { get; set; }
}
