/*
 * Holds a process name together with a department id and name.
 */
namespace WelveLia.Services.TaskMining.Interfaces;

public class ProgramFromEvents
{
    public string ProcessName { get; set; }
    public string DepartmentId { get; set; }
    public string Department { get; set; }
}
