using CommunityToolkit.Mvvm.Messaging.Messages;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Shared.MessengerEvents.ChangedEvents;

/// <summary>
/// Broadcasts a new TaskRecorderUnit value and carries no other data.
/// </summary>
public class TaskRecorderChangedMessage : ValueChangedMessage<TaskRecorderUnit>
{
    public TaskRecorderChangedMessage(TaskRecorderUnit value) : base(value)
    {
    }
}
