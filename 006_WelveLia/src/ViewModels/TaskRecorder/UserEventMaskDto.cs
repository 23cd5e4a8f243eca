/*
 * Sealed record of five booleans named after user-event attributes.
 */
namespace WelveLia.ViewModels.TaskRecorder
{
    public sealed record UserEventMaskDto(
        bool EventType,
        bool ProcessName,
        bool WindowTitle,
        bool ControlType,
        bool ControlContent);
}
