/*
 * Four integer counters for sending a record: a state value, plus event, screenshot and total
 * screenshot counts.
 */
namespace TaskRecorder.Shared.Models;

public class SendRecordStat
{
    public int SendRecordState { get; set; }
    public int SendRecordEventsCount { get; set; }
    public int SendRecordScreenshotsCount { get; set; }
    public int SendRecordTotalScreenshotsCount { get; set; }
}
