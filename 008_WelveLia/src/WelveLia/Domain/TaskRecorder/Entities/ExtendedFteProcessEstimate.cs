/*
 * Extends FteProcessEstimate with PSU estimate and fact, average time, action count, and fact
 * system and executor lists that start empty.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public class ExtendedFteProcessEstimate : FteProcessEstimate
{
    public double PsuEstimate { get; set; }
    public double PsuFact { get; set; }
    public double AverageTime { get; set; }
    public int ActionsCount { get; set; }
    public List<string> FactSystems { get; set; } = new();
    public List<string> FactExecutors { get; set; } = new();
}
