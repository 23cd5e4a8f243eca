/*
 * Holds one pivot row of a recorder's activity for a single Date: click, keystroke and distance
 * totals with active, inactive and non-working time.
 */
using WelveLia.Domain.TaskRecorder.Interfaces;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class ActivityPivotGrouping : IBaseActivityPivot
{
    public DateTime Date { get; set; }
    public int Clicks { get; set; }
    public int Stroke { get; set; }
    public int Dist { get; set; }
    public int Id { get; set; }
    public int RecorderId { get; set; }
    public string Name { get; set; }
    public string Departament { get; set; }
    public double ActiveTime { get; set; }
    public double InactiveTime { get; set; }
    public double NonWorkingTime { get; set; }
}
