using CommunityToolkit.Mvvm.Messaging.Messages;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Shared.MessengerEvents.ChangedEvents;

public class TaskRecordSeriesUpdateMessage(SeriesUpdate value) : ValueChangedMessage<SeriesUpdate>(value);

/// <summary>
/// ShowNotification defaults to true; pass false to update the series without it.
/// </summary>
public record SeriesUpdate(List<TaskRecordSeries> Series, bool ShowNotification = true);
