/*
 * Carries an optional epoch run id, which stays null until set.
 */
namespace WelveLia.TaskMining.Read;

public class EpochContext
{
    public int? RequestedEpochRunId { get; set; }
}
