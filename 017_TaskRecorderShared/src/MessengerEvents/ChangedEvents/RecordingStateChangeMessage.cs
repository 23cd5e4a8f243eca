using CommunityToolkit.Mvvm.Messaging.Messages;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.MessengerEvents.ChangedEvents;

public class RecordingStateChangeMessage : ValueChangedMessage<RecordingState>
{
    /// <summary>
    /// Stays null when the one-argument constructor is used, so receivers must handle a missing id.
    /// </summary>
    private readonly int? _seriesId;

    public int? SeriesId => _seriesId;

    public RecordingStateChangeMessage(RecordingState value) : base(value)
    {
    }
    
    public RecordingStateChangeMessage(RecordingState value, int seriesId) : base(value)
    {
        _seriesId = seriesId;
    }
}
