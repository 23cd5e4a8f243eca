using TaskRecorder.Shared.Models.Events;

namespace TaskRecorder.Core.Services;

/// <summary>
/// Takes the user events that the recorders catch into the current record.
/// </summary>
public interface IEventRecorder
{
    Task AppendWebEvent(WebUserEvent webEvent);
}
