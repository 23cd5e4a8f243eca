/*
 * Shows upload progress after a recording ends. It does this by turning each status update from
 * the global recorder into a single message string. The receiver can also preset that message when
 * the recording ran on a linked monitor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Splat;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Properties;
using TaskRecorder.ViewModels.Base;

namespace TaskRecorder.ViewModels.ControlsViewModel;

public partial class RecordingFinishedViewModel : ViewModelBase, IParameterReceiver<bool>
{
    [ObservableProperty]
    private string _sendRecordStats;

    /// <summary>
    /// Resolved from the Splat locator when the instance is created, so the recorder service must
    /// be registered before this view model is built.
    /// </summary>
    private readonly IGlobalRecorder _recorder = Locator.Current.GetService<IGlobalRecorder>();

    public RecordingFinishedViewModel()
    {
        // The handler is attached in the constructor, so every update from then on rewrites the
        // message. A null update is ignored and leaves the last text in place.
        _recorder.UploadStatusUpdated += stats =>
        {
            if (stats is not null)
            {
                // With state 1 and 12 events, the Resources.SendEvents format receives 12. With
                // state 2, 3 sent and 10 total screenshots, SendData receives 3 and 10. Any other
                // state shows the waiting text.
                var message = stats.SendRecordState switch
                {
                    1 => string.Format(Resources.SendEvents, stats.SendRecordEventsCount),
                    2 => string.Format(Resources.SendData, stats.SendRecordScreenshotsCount,
                        stats.SendRecordTotalScreenshotsCount),
                    _ => Resources.SendAnotherRecorderDataWait
                };
                SendRecordStats = message;
            }
        };
    }

    public void ReceiveParameter(bool isOnLinkedMonitor)
    {
        // A false value leaves the message as it is, empty or set by an earlier update.
        if (isOnLinkedMonitor)
        {
            SendRecordStats = Resources.SendAnotherRecorderDataWait;
        }
    }
}
