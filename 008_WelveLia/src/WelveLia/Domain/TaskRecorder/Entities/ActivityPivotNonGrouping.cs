/*
 * Holds one pivot row per recorder with no date, splitting clicks, keystrokes and distance into
 * working and non-working totals; its identity and time fields match those of
 * ActivityPivotGrouping.
 */
using WelveLia.Domain.TaskRecorder.Interfaces;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class ActivityPivotNonGrouping : IBaseActivityPivot
{
    public int WorkingClicks { get; set; }
    public int WorkingStroke { get; set; }
    public int WorkingDist { get; set; }
    public int NonWorkingClicks { get; set; }
    public int NonWorkingStroke { get; set; }
    public int NonWorkingDist { get; set; }
    public int Id { get; set; }
    public int RecorderId { get; set; }
    public string Name { get; set; }
    public string Departament { get; set; }
    public double ActiveTime { get; set; }
    public double InactiveTime { get; set; }
    public double NonWorkingTime { get; set; }
}
