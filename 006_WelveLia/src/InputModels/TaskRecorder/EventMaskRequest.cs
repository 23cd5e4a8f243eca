/*
 * Holds five on/off flags, one for each user event field, and is sent as the EventMaskSetting of
 * project search settings.
 */
namespace WelveLia.InputModels.TaskRecorder;

public class EventMaskRequest
{
    public bool EventType { get; set; }

    public bool ProcessName { get; set; }

    public bool WindowTitle { get; set; }

    public bool ControlType { get; set; }

    public bool ControlContent { get; set; }
}
