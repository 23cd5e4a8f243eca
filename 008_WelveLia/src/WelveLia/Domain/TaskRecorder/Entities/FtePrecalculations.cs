/*
 * Carries step and condition counts, duration with system wait, business system names, and worker
 * and transaction counts for an FTE estimate.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public class FtePrecalculations
{
    public double StepsCount { get; set; }
    public int ConditionsCount { get; set; }
    public double DurationWithSysWait { get; set; }
    public IEnumerable<string> BusinessSystems { get; set; }
    public int Workers { get; set; }
    public int TransactionsCount { get; set; }
}
