using CommunityToolkit.Mvvm.Messaging.Messages;
using TaskRecorder.Shared.Models.Events;

namespace TaskRecorder.Shared.MessengerEvents.RequestEvents;

/// <summary>
/// Sent to ask a recipient to reply with the recorded event list.
/// </summary>
public class RecordedEventsRequestMessage : RequestMessage<List<AbstractUserEvent>>
{
    
}
