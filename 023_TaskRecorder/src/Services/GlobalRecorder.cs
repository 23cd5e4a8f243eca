using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Linux.Helpers;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Core.Services;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Helpers;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.Events;
using TaskRecorder.Shared.Models.ViewModels;
using TaskRecorder.Shared.Services.VirtualScreenService;

namespace TaskRecorder.Services;

/// <summary>
/// The recorder's state (its unit and license from the server) and its engine: a task record takes
/// the browser's clicks (WebRecorder) and the desktop's clicks (IElementPicker), each with a
/// screenshot and the process, window and cursor of that moment, and is uploaded when it stops.
/// </summary>
public class GlobalRecorder : IGlobalRecorder, IDataService, IEventRecorder, IEnableLogger
{
    private readonly IConfigurationService _configuration = Locator.Current.GetService<IConfigurationService>()!;
    private readonly IMessenger _messenger = Locator.Current.GetService<IMessenger>()!;
    private readonly List<AbstractUserEvent> _events = [];
    private readonly Dictionary<Guid, byte[]> _screenshots = [];
    private WebRecorder? _webRecorder;
    private CancellationTokenSource? _desktopCapture;
    private bool _hasDisplay;
    private DateTime _startTime;
    private Guid _synchronisationId;
    private TaskRecorderUnit? _registeredUnit;

    public TaskRecorderUnit? TaskRecorderUnit { get; private set; }
    public bool IsTaskRecordPaused { get; private set; }
    public int? RecordingSeriesId { get; private set; }
    private Action<SendRecordStat?>? _uploadStatusUpdated;
    private SendRecordStat? _uploadStatus;

    /// <summary>
    /// A handler added while or after a record uploads gets its latest status at once: the finished
    /// screen subscribes after the stop that starts the upload.
    /// </summary>
    public event Action<SendRecordStat?> UploadStatusUpdated
    {
        add
        {
            _uploadStatusUpdated += value;
            if (_uploadStatus is not null) value(_uploadStatus);
        }
        remove => _uploadStatusUpdated -= value;
    }

    public async Task InitializeRecorderAsync()
    {
        // Offline there is no server to license the recorder, so the local task list is shown.
        if (string.IsNullOrEmpty(_configuration.InstanceUrl))
        {
            _messenger.Send(new RecorderLicenseChangedMessage(LicenseState.NotInitialized));
            return;
        }

        try
        {
            var connection = Locator.Current.GetService<ITaskRecorderConnection>()!;
            var deviceId = DeviceHelper.GetDeviceId();
            var unit = await connection.RegisterTaskRecorder(
                new RegisterRequestModel(Environment.MachineName, TimeZoneInfo.Local.Id, deviceId));
            await connection.Authorize(new AuthRequestModel(unit.GuidIdentifier.ToString(), deviceId: deviceId));
            // The hub sends to the recorders that told it on their connection that they are online; what it sends goes to
            // the member that does that work here. The handlers are joined at the first registration only (a Settings save
            // initializes again) and act for the unit that the latest one registered.
            var signalR = Locator.Current.GetService<ISignalRService>()!;
            var joined = _registeredUnit is not null;
            _registeredUnit = unit;
            if (!joined)
            {
                signalR.OnConnected += () => signalR.SetRecorderOnline(_registeredUnit!.GuidIdentifier);
                signalR.OnReconnected += () => signalR.SetRecorderOnline(_registeredUnit!.GuidIdentifier);
                signalR.OnTaskRecorderUpdated += updated => UpdateRecorderState(updated);
                signalR.OnRecorderSeriesUpdate += () => Locator.Current.GetService<ITaskSeriesRepository>()!.LoadTaskSeriesList(_registeredUnit!.Id, true);
                signalR.OnStartRecordingOnLinked += (seriesId, synchronisationId, _) => StartTaskRecord(seriesId, synchronisationId);
                signalR.OnPauseRecordingOnLinked += () => PauseTaskRecord();
                signalR.OnStopRecordingOnLinked += () => StopTaskRecord();
                signalR.OnCancelRecordingOnLinked += () => { _webRecorder?.Stop(); _desktopCapture?.Cancel(); RecordingSeriesId = null; };
                signalR.OnConfirmSavingRecordOnLinked += () => _messenger.Send(new RecordingStateChangeMessage(RecordingState.Ended));
            }
            if (signalR.IsConnectionActive) await signalR.SetRecorderOnline(unit.GuidIdentifier);
            await UpdateRecorderState(unit);
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Recorder initialization failed");
            _messenger.Send(new RecorderNetworkStatusChangedMessage(false));
            _messenger.Send(new RecorderLicenseChangedMessage(LicenseState.ConnectionError));
        }
    }

    public async Task UpdateRecorderState(TaskRecorderUnit? taskRecorderUnit)
    {
        TaskRecorderUnit = taskRecorderUnit;
        if (taskRecorderUnit is null) return;

        _messenger.Send(new RecorderNetworkStatusChangedMessage(true));
        _messenger.Send(new TaskRecorderChangedMessage(taskRecorderUnit));
        var state = !taskRecorderUnit.IsActivated ? LicenseState.WaitActivation
            : taskRecorderUnit.IsLightRecorderLicensedAndEnabled ? LicenseState.NotInitialized
            : taskRecorderUnit.IsDarkRecorderLicensed ? LicenseState.OnlyDarkLicense
            : LicenseState.LicenseDeactivated;
        _messenger.Send(new RecorderLicenseChangedMessage(state));
        if (state == LicenseState.NotInitialized)
            await Locator.Current.GetService<ITaskSeriesRepository>()!.LoadTaskSeriesList(taskRecorderUnit.Id);
    }

    /// <summary>
    /// Screenshots, cursor and desktop clicks need an X display; without one only the browser's clicks
    /// are taken.
    /// </summary>
    public Task StartTaskRecord(int taskRecordSeriesId, Guid synchronisationId)
    {
        lock (_events)
        {
            _events.Clear();
            _screenshots.Clear();
        }
        _uploadStatus = null;
        _startTime = DateTime.UtcNow;
        _synchronisationId = synchronisationId;
        RecordingSeriesId = taskRecordSeriesId;
        IsTaskRecordPaused = false;
        using (var display = XLib.XOpenDisplay(null))
            _hasDisplay = !display.IsInvalid;
        _webRecorder = new WebRecorder();
        _webRecorder.Start();
        if (_hasDisplay && Locator.Current.GetService<IElementPicker>() is { } picker)
        {
            _desktopCapture = new CancellationTokenSource();
            var token = _desktopCapture.Token;
            _ = Task.Run(() => CaptureDesktopClicks(picker, token));
        }
        _messenger.Send(new RecordingStateChangeMessage(RecordingState.Started, taskRecordSeriesId));
        return Task.CompletedTask;
    }

    public Task AppendWebEvent(WebUserEvent webEvent)
    {
        try
        {
            WebEventHelper.ProcessWebEvent(webEvent);
        }
        catch (Exception e)
        {
            // The control's type and text are left empty when the XPath finds no node in the page.
            this.Log().Warn(e, "Web event's control not found");
        }
        Append(webEvent, _hasDisplay ? MouseHelper.GetCursorPositionInformation() : null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each click that the picker gives an element for is taken with that element's AT-SPI path.
    /// </summary>
    private async Task CaptureDesktopClicks(IElementPicker picker, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var element = await picker.PickElementAsync(new ElementPickOptions { IgnoreCurrentProcess = true }, cancellationToken);
                if (element is not null)
                    Append(new ClickUserEvent { EventType = EventType.LeftClick, XPath = element.XPath }, element.CursorPositionInfo);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                this.Log().Warn(e, "Desktop click not recorded");
            }
        }
    }

    /// <summary>
    /// A paused or stopped record takes no events.
    /// </summary>
    private void Append(AbstractUserEvent userEvent, CursorPositionInfo? cursor)
    {
        if (RecordingSeriesId is null || IsTaskRecordPaused) return;
        var screenshot = _hasDisplay ? Locator.Current.GetService<IVirtualScreen>()?.GetScreenshot()?.RawImageData : null;
        userEvent.ScreenshotId = screenshot is null ? null : Guid.NewGuid();
        userEvent.Process = cursor?.Process;
        userEvent.ProcessName = cursor?.Process?.ProcessName;
        userEvent.WindowTitle = cursor?.ActiveWindow;
        userEvent.X = cursor?.PhysicalLocation.X;
        userEvent.Y = cursor?.PhysicalLocation.Y;
        lock (_events)
        {
            if (screenshot is { } bytes) _screenshots[userEvent.ScreenshotId!.Value] = bytes.ToArray();
            _events.Add(userEvent);
        }
    }

    /// <summary>
    /// Pauses a running record and resumes a paused one.
    /// </summary>
    public Task PauseTaskRecord()
    {
        if (RecordingSeriesId.HasValue) IsTaskRecordPaused = !IsTaskRecordPaused;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the capture and builds the task record. Its upload goes on after the return, while the
    /// caller opens the finished screen that shows its progress. A recorder with no
    /// unit from a server (offline, or its data cleaned) uploads nothing.
    /// </summary>
    public Task StopTaskRecord()
    {
        if (RecordingSeriesId is not { } seriesId) return Task.CompletedTask;
        _webRecorder?.Stop();
        _desktopCapture?.Cancel();
        RecordingSeriesId = null;
        IsTaskRecordPaused = false;
        List<AbstractUserEvent> events;
        Dictionary<Guid, byte[]> screenshots;
        lock (_events)
        {
            events = [.. _events];
            screenshots = new Dictionary<Guid, byte[]>(_screenshots);
        }
        if (TaskRecorderUnit is not { } unit) return Task.CompletedTask;

        var record = new TaskRecord
        {
            TaskRecordSeriesId = seriesId,
            StartTime = _startTime,
            EndTime = DateTime.UtcNow,
            RecorderId = unit.Id,
            SynchronisationId = _synchronisationId,
            UserEvents = events.Select(e => new UserEventViewModel
            {
                EventType = e.EventType,
                EventTime = e.EventTime,
                ProcessName = e.ProcessName,
                WindowTitle = e.WindowTitle,
                ControlType = e.ControlType,
                ControlContent = e.ControlContent,
                ScreenshotId = e.ScreenshotId,
                X = e.X,
                Y = e.Y,
                XPath = e.XPath,
                AdditionalInfo = e.AdditionalInfo.ToString(Formatting.None),
                RecorderMode = e.RecorderMode
            }).ToList()
        };
        _ = Upload(unit, record, screenshots);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the events, then the screenshots one by one, reporting each step; then tells the hub
    /// that this recorder's data is sent.
    /// </summary>
    private async Task Upload(TaskRecorderUnit unit, TaskRecord record, Dictionary<Guid, byte[]> screenshots)
    {
        try
        {
            var metadata = OperatingSystem.IsLinux()
                ? new MetadataDimensional(InfoHelper.GetOsVersion, InfoHelper.GetScreenSize)
                : new MetadataDimensional();
            metadata.RecorderId = unit.Id;
            record.RecordMetadata = [metadata];
            var connection = Locator.Current.GetService<ITaskRecorderConnection>()!;
            await connection.SendTaskRecord(record);
            var stat = new SendRecordStat { SendRecordState = 1, SendRecordEventsCount = record.UserEvents!.Count };
            Report(stat);
            foreach (var (id, bytes) in screenshots)
            {
                await connection.SendScreenshots(new Dictionary<Guid, byte[]> { [id] = bytes });
                stat = new SendRecordStat
                {
                    SendRecordState = 2,
                    SendRecordEventsCount = stat.SendRecordEventsCount,
                    SendRecordScreenshotsCount = stat.SendRecordScreenshotsCount + 1,
                    SendRecordTotalScreenshotsCount = screenshots.Count
                };
                Report(stat);
            }

            var signalR = Locator.Current.GetService<ISignalRService>()!;
            await signalR.FinishUploadTaskRecord(unit.GuidIdentifier,
                [new ClientsCollectionModel { Key = signalR.ConnectionId, Sent = true }], record.SynchronisationId);
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Task record upload failed");
        }
    }

    private void Report(SendRecordStat stat)
    {
        _uploadStatus = stat;
        _uploadStatusUpdated?.Invoke(stat);
    }

    /// <summary>
    /// No dark recording runs in this recorder, so there is nothing to stop.
    /// </summary>
    public Task StopDarkRecording() => Task.CompletedTask;

    public Task CleanAllLocalData()
    {
        TaskRecorderUnit = null;
        return StopTaskRecord();
    }
}
