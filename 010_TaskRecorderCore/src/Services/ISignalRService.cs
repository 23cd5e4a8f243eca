using TaskRecorder.Shared.Models;

namespace TaskRecorder.Core.Services;

/// <summary>
/// Client of the server's recorder hub: the events are the hub's pushes, the methods its calls.
/// </summary>
public interface ISignalRService
{
    event Action OnConnected;
    event Action OnConnectionClose;
    event Action OnReconnected;
    event Action OnRecorderSeriesUpdate;
    event Action<TaskRecorderUnit> OnTaskRecorderUpdated;
    event Action<int, Guid, DateTime> OnStartRecordingOnLinked;
    event Action OnPauseRecordingOnLinked;
    event Action OnCancelRecordingOnLinked;
    event Action OnStopRecordingOnLinked;
    event Action OnConfirmSavingRecordOnLinked;
    event Action<DateTime> OnTaskRecordTimeSynced;
    event Action<List<ClientsCollectionModel>> OnSendDataStarted;
    event Action OnPolicyUpdated;

    string ConnectionId { get; }
    bool IsConnectionActive { get; }
    bool ConnectionInit { get; }

    void InitConnection();
    Task Reinitialize();
    Task StartRecordingOnLinked(Guid recorderId, int taskRecordId, Guid synchronisationId);
    Task PauseRecordingOnLinked(Guid recorderId);
    Task StopRecordingOnLinked(Guid recorderId);
    Task CancelRecordingOnLinked(Guid recorderId);
    Task ConfirmSaveTaskRecordOnLinked(Guid recorderId);
    Task FinishUploadTaskRecord(Guid recorderId, List<ClientsCollectionModel> clients, Guid? synchronisationId);
    Task SetRecorderOnline(Guid recorderId);
    Task SetRecorderOffline(Guid recorderId);
    Task RecorderHeartbeat(Guid recorderId, string recorderVersion);
}
