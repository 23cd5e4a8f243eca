using CommunityToolkit.Mvvm.Messaging.Messages;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.MessengerEvents.ChangedEvents;

/// <summary>
/// Broadcasts the new LicenseState; receivers read it from Value.
/// </summary>
public class RecorderLicenseChangedMessage : ValueChangedMessage<LicenseState>
{
    public RecorderLicenseChangedMessage(LicenseState value) : base(value)
    {
    }
}
