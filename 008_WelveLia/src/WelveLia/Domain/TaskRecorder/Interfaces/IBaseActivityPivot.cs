/*
 * Activity pivot row for one recorder, with a name, a department and active, inactive and
 * non-working times held as doubles.
 */
namespace WelveLia.Domain.TaskRecorder.Interfaces;

public interface IBaseActivityPivot
{
    int Id { get; set; }
    int RecorderId { get; set; }
    string Name { get; set; }
    string Departament { get; set; }
    double ActiveTime { get; set; }
    double InactiveTime { get; set; }
    double NonWorkingTime { get; set; }
}
