using CommunityToolkit.Mvvm.Messaging;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Services;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Helpers;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.ViewModels;

namespace TaskRecorder.Services;

/// <summary>
/// The recorder's state: its unit and license from the server, and the task being recorded. The
/// capture of user events is not part of it.
/// </summary>
public class GlobalRecorder : IGlobalRecorder, IDataService, IEnableLogger
{
    private readonly IConfigurationService _configuration = Locator.Current.GetService<IConfigurationService>()!;
    private readonly IMessenger _messenger = Locator.Current.GetService<IMessenger>()!;

    public TaskRecorderUnit? TaskRecorderUnit { get; private set; }
    public bool IsTaskRecordPaused { get; private set; }
    public int? RecordingSeriesId { get; private set; }
    public event Action<SendRecordStat?> UploadStatusUpdated;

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

    public Task StartTaskRecord(int taskRecordSeriesId, Guid synchronisationId)
    {
        RecordingSeriesId = taskRecordSeriesId;
        IsTaskRecordPaused = false;
        _messenger.Send(new RecordingStateChangeMessage(RecordingState.Started, taskRecordSeriesId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pauses a running record and resumes a paused one.
    /// </summary>
    public Task PauseTaskRecord()
    {
        if (RecordingSeriesId.HasValue) IsTaskRecordPaused = !IsTaskRecordPaused;
        return Task.CompletedTask;
    }

    public Task StopTaskRecord()
    {
        RecordingSeriesId = null;
        IsTaskRecordPaused = false;
        return Task.CompletedTask;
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
