using WelveLia.Shared.Enums;

namespace WelveLia.Shared.TaskMining;

/// <summary>
/// A recorded user event as the RPA script builder reads it.
/// </summary>
public class BaseUserEvent
{
    public DateTime EventTime { get; set; }
    public EventType EventType { get; set; }
    public string? ProcessName { get; set; }
    public string? ControlType { get; set; }
    public string? ControlContent { get; set; }
    public string? XPath { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
