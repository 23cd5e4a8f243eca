/*
 * Holds the TaskMiningSettings section; the three channel capacities default to 5000, 2000 and
 * 1000 when unset.
 */
namespace WelveLia.BusinessLayers.TaskRecoreder;

public class TaskMiningSettings
{
    public bool UsingChannels { get; set; }
    public string? ClickhouseConnection { get; set; }
    public int DarkRecorderChannelCapacity { get; set; } = 5000;
    public int TickRecorderChannelCapacity { get; set; } = 2000;
    public int TaskRecorderOhsChannelCapacity { get; set; } = 1000;
}
