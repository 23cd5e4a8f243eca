/*
 * Implements ISignalRService with no network at all. It always reports itself connected, each hub
 * method completes at once, and the only event ever raised is OnSendDataStarted.
 * StopRecordingOnLinked fires it with an empty client list, so subscribers go straight on to data
 * sending with no clients.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Core.Services.Implementation;

public class SignalRServiceLocalVersion : ISignalRService
{
    public event Action OnConnected;
    public event Action OnConnectionClose;
    public event Action OnReconnected;
    public event Action OnRecorderSeriesUpdate;
    public event Action<TaskRecorderUnit> OnTaskRecorderUpdated;
    public event Action<int, Guid, DateTime> OnStartRecordingOnLinked;
    public event Action OnPauseRecordingOnLinked;
    public event Action OnCancelRecordingOnLinked;
    public event Action OnStopRecordingOnLinked;
    public event Action OnConfirmSavingRecordOnLinked;
    public event Action<DateTime> OnTaskRecordTimeSynced;
    public event Action<List<ClientsCollectionModel>> OnSendDataStarted;
    public event Action OnPolicyUpdated;

    /// <summary>
    /// Empty rather than null, so callers reading it get a non-null string.
    /// </summary>
    public string ConnectionId { get; } = "";
    /// <summary>
    /// Constant true, so code that waits for or checks the connection goes ahead at once.
    /// </summary>
    public bool IsConnectionActive => true;
    public bool ConnectionInit => true;

    public void InitConnection()
    {
    }

    public Task Reinitialize()
    {
        return Task.CompletedTask;
    }

    public Task StartRecordingOnLinked(Guid recorderId, int taskRecordId, Guid synchronisationId)
    {
        return Task.CompletedTask;
    }

    public Task PauseRecordingOnLinked(Guid recorderId)
    {
        return Task.CompletedTask;
    }

    public Task StopRecordingOnLinked(Guid recorderId)
    {
        // The collection expression gives the handler a new, empty List of clients.
        OnSendDataStarted?.Invoke([]);
        return Task.CompletedTask;
    }

    public Task CancelRecordingOnLinked(Guid recorderId)
    {
        return Task.CompletedTask;
    }

    public Task FinishUploadTaskRecord(Guid recorderId, List<ClientsCollectionModel> clients,
        Guid? synchronisationId)
    {
        return Task.CompletedTask;
    }

    public Task SetRecorderOnline(Guid recorderId)
    {
        return Task.CompletedTask;
    }

    public Task SetRecorderOffline(Guid recorderId)
    {
        return Task.CompletedTask;
    }

    public Task RecorderHeartbeat(Guid recorderId, string recorderVersion)
    {
        return Task.CompletedTask;
    }

    public Task ConfirmSaveTaskRecordOnLinked(Guid recorderId)
    {
        return Task.CompletedTask;
    }
}
