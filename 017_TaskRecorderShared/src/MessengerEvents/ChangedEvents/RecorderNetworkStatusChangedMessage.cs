using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TaskRecorder.Shared.MessengerEvents.ChangedEvents;

/// <summary>
/// Carries the new network status as a bool, with no other payload.
/// </summary>
public class RecorderNetworkStatusChangedMessage:ValueChangedMessage<bool>
{
    public RecorderNetworkStatusChangedMessage(bool value) : base(value)
    {
    }
}
