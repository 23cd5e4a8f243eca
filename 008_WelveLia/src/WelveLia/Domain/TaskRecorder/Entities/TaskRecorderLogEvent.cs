namespace WelveLia.Domain.TaskRecorder.Entities;

/// <summary>
/// Event of a task recorder log; carries the screenshot of its source event.
/// </summary>
public class TaskRecorderLogEvent
{
    public Guid? ScreenshotId { get; set; }
}
