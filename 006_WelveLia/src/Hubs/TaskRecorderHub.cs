/*
 * Coordinates a group of linked task recorders over SignalR so they start, pause, cancel, stop and
 * upload a recording together. Each connection's recorder id, link, state and current series and
 * synchronisation ids are kept in the resolver's ConnectedRecorders dictionary, keyed by
 * connection id. The hub itself holds only injected services. SetRecorderOnline registers a
 * connection and replays any recording already running in its group. The On...Record methods
 * change the state of every connected linked recorder and broadcast an event.
 * OnConfirmSaveTaskRecord and then repeated OnRecorderUploadFinished calls pass a list of
 * connections around, so the recorders upload one after another before the record is logged.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Hubs;

public class TaskRecorderHub: Hub
{
    /// <summary>
    /// Used to load recorders by their GUID and to save their time zone.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    /// <summary>
    /// Holds the ConnectedRecorders map that every state change below reads and updates through
    /// compare-and-swap calls.
    /// </summary>
    private readonly TaskRecordersResolver _resolver;
    private readonly ITaskRecorderService _taskRecorderService;
    private readonly ITaskRecordService _taskRecordService;
    private readonly IDateTimeProvider _timeProvider;
    
    public TaskRecorderHub(PSDatabaseContext dbContext, TaskRecordersResolver resolver, ITaskRecorderService taskRecorderService, 
    ITaskRecordService taskRecordService, IDateTimeProvider timeProvider)
    {
        _dbContext = dbContext;
        _resolver = resolver;
        _taskRecorderService = taskRecorderService;
        _taskRecordService = taskRecordService;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Drops the connection's entry so a closed connection no longer receives group broadcasts or
    /// counts as recording or paused when another recorder comes online.
    /// </summary>
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (_resolver.ConnectedRecorders.Any(x => x.Key == Context.ConnectionId))
        {
            _resolver.ConnectedRecorders.Remove(Context.ConnectionId, out var _);
        }
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Registers the caller and then brings it into its group's current state. It throws when no
    /// recorder has the given GUID, before anything is registered.
    /// </summary>
    public async Task SetRecorderOnline(Guid recorderGuid)
    {
        // This is the base id the group shares. It is compared below with each entry's
        // LinkedToRecorderId, which stores the GUID of that recorder's LinkedToMonitor.
        var linkedToRecorderId = await _taskRecorderService.GetBaseTaskRecorderId(recorderGuid);
        var recorder = await _dbContext.TaskRecorders
            .Include(x => x.LinkedToMonitor)
            .FirstOrDefaultAsync(x => x.GuidIdentifier == recorderGuid)
            ?? throw new Exception("RecorderNotFound");

        // A connection already in the map keeps its entry and its state. The update delegate of
        // AddOrUpdate only runs if the key appears between this check and the add, and then it
        // only resets the state to Ready.
        if (_resolver.ConnectedRecorders.All(x => x.Key != Context.ConnectionId))
        {
            _resolver.ConnectedRecorders.AddOrUpdate(Context.ConnectionId,
                new ConnectedRecorderModel()
                {
                    RecorderId = recorder.Id,
                    LinkedToRecorderId = recorder.LinkedToMonitor?.GuidIdentifier,
                    RecorderState = RecorderState.Ready
                },
                (s, model) =>
                {
                    model.RecorderState = RecorderState.Ready;
                    return model;
                });
        }

        // A recorder with no base id has no group to join, so it only receives PolicyUpdated.
        if (linkedToRecorderId != null)
        {
            var recorders = _resolver.ConnectedRecorders
                .Where(x => x.Value.LinkedToRecorderId == linkedToRecorderId)
                .ToList();

            // Recording takes priority over Paused. If one linked recorder is recording and
            // another is paused, the caller gets only RecorderStartedRecord with the recording
            // one's ids. For a paused group the caller gets the start event and then the pause
            // event, so it ends up paused with the same series and synchronisation ids.
            if (recorders.Any(x => x.Value.RecorderState == RecorderState.Recording))
            {
                var active = recorders.First(x => x.Value.RecorderState == RecorderState.Recording).Value;
                await Clients.Caller.SendAsync("RecorderStartedRecord", active.SeriesId, active.SynchronisationId, _timeProvider.UtcNow);
            }
            else if (recorders.Any(x => x.Value.RecorderState == RecorderState.Paused))
            {
                var paused = recorders.First(x => x.Value.RecorderState == RecorderState.Paused).Value;
                await Clients.Caller.SendAsync("RecorderStartedRecord", paused.SeriesId, paused.SynchronisationId, _timeProvider.UtcNow);
                await Clients.Caller.SendAsync("RecorderPausedRecord");
            }
        }
        
        // Sent on every call, whether or not a group state was replayed.
        await Clients.Caller.SendAsync("PolicyUpdated");
    }
    
    /// <summary>
    /// Older heartbeat form; the GUID and version are wrapped into the same request type that
    /// OnRecorderHeartbeatNew takes.
    /// </summary>
    public async Task OnRecorderHeartbeat(Guid recorderGuid, string version)
    {
        await _taskRecorderService.CacheRecorderHeartbeat(new()
        {
            RecorderGuid = recorderGuid,
            RecorderVersion = version
        });
    }
    
    public async Task OnRecorderHeartbeatNew(TaskRecorderHeartbeatRequest heartbeatRequest)
    {
        await _taskRecorderService.CacheRecorderHeartbeat(heartbeatRequest);
    }

    /// <summary>
    /// Stores the recorder's time zone and answers with the server time, which the recorder aligns
    /// its record times with.
    /// </summary>
    public async Task SetRecorderMetaInfo(TaskRecorderHeartbeatRequest metaInfo)
    {
        var recorder = await _dbContext.TaskRecorders.FirstOrDefaultAsync(x => x.GuidIdentifier == metaInfo.RecorderGuid)
            ?? throw new Exception("RecorderNotFound");
        recorder.RecorderTimeZone = metaInfo.TimeZoneId;
        // The time zone is saved before the reply. If the save throws, no RecordTimeSync is sent.
        await _dbContext.SaveChangesAsync();
        await Clients.Caller.SendAsync("RecordTimeSync", _timeProvider.UtcNow);
    }

    public async Task SetRecorderOffline(Guid recorderGuid)
    {
        // Removal is by the calling connection, as in OnDisconnectedAsync, and nothing happens if
        // the connection was never registered.
        _resolver.ConnectedRecorders.TryRemove(Context.ConnectionId, out _);
    }

    /// <summary>
    /// Marks every connected recorder whose id the service lists as linked to recorderGuid as
    /// Recording, with the given series and synchronisation ids. It then sends them
    /// RecorderStartedRecord with the server time. With no linked ids or no connected linked
    /// recorder, it returns without sending anything.
    /// </summary>
    public async Task OnRecorderStartRecord(Guid recorderGuid, int seriesId, Guid synchronisationId)
    {
        var linkedRecorders = await _taskRecorderService.GetRecorderLinkedIds(recorderGuid);
        if (linkedRecorders.Count == 0)
        {
            return;
        }

        var clients = _resolver.ConnectedRecorders
            .Where(x => linkedRecorders.Contains(x.Value.RecorderId))
            .Select(x => x.Key)
            .ToList();

        if (clients.Count == 0)
        {
            return;
        }
        
        foreach (var client in clients)
        {
            if (_resolver.ConnectedRecorders.TryGetValue(client, out var currentRecorder))
            {
                var updatedValue = currentRecorder with { RecorderState = RecorderState.Recording, SeriesId = seriesId, SynchronisationId = synchronisationId };
                // TryUpdate only writes if the entry still equals the value read above. If another
                // call changed it in between, the state stays as that call set it, but the event
                // below is still sent to this connection.
                _resolver.ConnectedRecorders.TryUpdate(client, updatedValue, currentRecorder);
            }
        }
        
        await Clients.Clients(clients)
            .SendAsync("RecorderStartedRecord", seriesId, synchronisationId, _timeProvider.UtcNow);
    }

    /// <summary>
    /// Uses the same group lookup as OnRecorderStartRecord. The series and synchronisation ids are
    /// kept, so a recorder that comes online later can be sent them by SetRecorderOnline.
    /// </summary>
    public async Task OnRecorderPauseRecord(Guid recorderGuid)
    {
        var linkedRecorders = await _taskRecorderService.GetRecorderLinkedIds(recorderGuid);
        if (linkedRecorders.Count == 0)
        {
            return;
        }

        var clients = _resolver.ConnectedRecorders
            .Where(x => linkedRecorders.Contains(x.Value.RecorderId))
            .Select(x => x.Key)
            .ToList();

        if (clients.Count == 0)
        {
            return;
        }

        foreach (var client in clients)
        {
            if (_resolver.ConnectedRecorders.TryGetValue(client, out var currentRecorder))
            {
                var updatedValue = currentRecorder with { RecorderState = RecorderState.Paused };
                _resolver.ConnectedRecorders.TryUpdate(client, updatedValue, currentRecorder);
            }
        }
        
        await Clients.Clients(clients).SendAsync("RecorderPausedRecord");
    }

    /// <summary>
    /// Cancelling returns the group to Ready and clears the series and synchronisation ids, so
    /// SetRecorderOnline has nothing to replay for it.
    /// </summary>
    public async Task OnRecorderCancelRecord(Guid recorderGuid)
    {
        var linkedRecorders = await _taskRecorderService.GetRecorderLinkedIds(recorderGuid);
        if (linkedRecorders.Count == 0)
        {
            return;
        }

        var clients = _resolver.ConnectedRecorders
            .Where(x => linkedRecorders.Contains(x.Value.RecorderId))
            .Select(x => x.Key)
            .ToList();

        if (clients.Count == 0)
        {
            return;
        }

        foreach (var client in clients)
        {
            if (_resolver.ConnectedRecorders.TryGetValue(client, out var currentRecorder))
            {
                var updatedValue = currentRecorder with { RecorderState = RecorderState.Ready, SynchronisationId = null, SeriesId = null};
                _resolver.ConnectedRecorders.TryUpdate(client, updatedValue, currentRecorder);
            }
        }

        await Clients.Clients(clients).SendAsync("RecorderCancelledRecord");
    }

    /// <summary>
    /// Stopped keeps the ids; a recorder's ids are cleared when it finishes its own upload in
    /// OnRecorderUploadFinished.
    /// </summary>
    public async Task OnRecorderStopRecord(Guid recorderGuid)
    {
        var linkedRecorders = await _taskRecorderService.GetRecorderLinkedIds(recorderGuid);
        if (linkedRecorders.Count == 0)
        {
            return;
        }

        var clients = _resolver.ConnectedRecorders
            .Where(x => linkedRecorders.Contains(x.Value.RecorderId))
            .Select(x => x.Key)
            .ToList();

        if (clients.Count == 0)
        {
            return;
        }

        foreach (var client in clients)
        {
            if (_resolver.ConnectedRecorders.TryGetValue(client, out var currentRecorder))
            {
                var updatedValue = currentRecorder with { RecorderState = RecorderState.Stopped };
                _resolver.ConnectedRecorders.TryUpdate(client, updatedValue, currentRecorder);
            }
        }

        await Clients.Clients(clients).SendAsync("RecorderStoppedRecord");
    }

    /// <summary>
    /// Starts the upload relay. The caller becomes SendingData and receives StartSendData with a
    /// list of connections, each marked unsent. The other linked recorders are told
    /// ConfirmSaveRecord and are set to WaitForSend.
    /// </summary>
    public async Task OnConfirmSaveTaskRecord(Guid recorderGuid)
    {
        var linkedRecorders = await _taskRecorderService.GetRecorderLinkedIds(recorderGuid);
        if (linkedRecorders.Count != 0)
        {
            var clients = _resolver.ConnectedRecorders
                .Where(x => linkedRecorders.Contains(x.Value.RecorderId))
                .Select(x => x.Key)
                .ToList();

            // Linked recorders exist but none is connected, so the caller uploads alone with a
            // list holding only its own connection.
            if (clients.Count == 0)
            {
                if (_resolver.ConnectedRecorders.TryGetValue(Context.ConnectionId, out var currentRecorder))
                {
                    var updatedValue = currentRecorder with { RecorderState = RecorderState.SendingData };
                    _resolver.ConnectedRecorders.TryUpdate(Context.ConnectionId, updatedValue, currentRecorder);
                    await Clients.Caller.SendAsync("StartSendData", new List<ClientsCollectionModel> { new(Context.ConnectionId, false) });
                }
                
                return;
            }
            
            await Clients.Clients(clients).SendAsync("ConfirmSaveRecord");
            
            // This loop runs before the caller's own update. If the caller is among the linked
            // clients, it first becomes WaitForSend and is then set to SendingData.
            foreach (var client in clients)
            {
                if (_resolver.ConnectedRecorders.TryGetValue(client, out var currentRecorder))
                {
                    var updatedValue = currentRecorder with { RecorderState = RecorderState.WaitForSend };
                    _resolver.ConnectedRecorders.TryUpdate(client, updatedValue, currentRecorder);
                }
            }

            // If the caller has no entry, no StartSendData is sent and the linked recorders are
            // left in WaitForSend.
            if (_resolver.ConnectedRecorders.TryGetValue(Context.ConnectionId, out var currentSender))
            {
                var updatedValue = currentSender with { RecorderState = RecorderState.SendingData };
                _resolver.ConnectedRecorders.TryUpdate(Context.ConnectionId, updatedValue, currentSender);
                // The list holds every connected linked client, not only the caller. For example,
                // clients A and B give [(A,false),(B,false)]. The list is carried from recorder to
                // recorder through OnRecorderUploadFinished.
                var list = clients.Select(x => new ClientsCollectionModel(x, false)).ToList();
                await Clients.Caller.SendAsync("StartSendData", list);
            }
        }
        else
        {
            if (_resolver.ConnectedRecorders.TryGetValue(Context.ConnectionId, out var currentSender))
            {
                var updatedValue = currentSender with { RecorderState = RecorderState.SendingData };
                _resolver.ConnectedRecorders.TryUpdate(Context.ConnectionId, updatedValue, currentSender);
                await Clients.Caller.SendAsync("StartSendData", new List<ClientsCollectionModel> { new(Context.ConnectionId, false) });
            }
        }
    }

    /// <summary>
    /// Called by the recorder that has just uploaded, with the relay list as it sends it back. The
    /// hub never sets Sent itself, so the next uploader is the first entry the clients left unsent.
    /// For example, [(A,true),(B,false)] from A sets A back to Ready, sends StartSendData to B and
    /// marks B as SendingData. An empty list, or one with every entry sent, ends the relay.
    /// </summary>
    public async Task OnRecorderUploadFinished(Guid recorderGuid, List<ClientsCollectionModel> clientsList, Guid synchronisationId)
    {
        var nextClient = clientsList.FirstOrDefault(x => x.Sent == false);

        if (nextClient != default)
        {
            if (_resolver.ConnectedRecorders.TryGetValue(Context.ConnectionId, out var currentSender))
            {
                // The finished uploader is reset before the hand-off, so it no longer carries the
                // series and synchronisation ids.
                var updatedValue = currentSender with { RecorderState = RecorderState.Ready, SynchronisationId = null, SeriesId = null};
                _resolver.ConnectedRecorders.TryUpdate(Context.ConnectionId, updatedValue, currentSender);
            }
            
            // The whole list is forwarded so the next recorder can mark its own entry and pass the
            // list on.
            await Clients.Client(nextClient.Key).SendAsync("StartSendData", clientsList);
            
            if (_resolver.ConnectedRecorders.TryGetValue(nextClient.Key, out var currentRecorder))
            {
                var updatedValue = currentRecorder with { RecorderState = RecorderState.SendingData };
                _resolver.ConnectedRecorders.TryUpdate(nextClient.Key, updatedValue, currentRecorder);
            }
        }
        else
        {
            if (_resolver.ConnectedRecorders.TryGetValue(Context.ConnectionId, out var currentSender))
            {
                var updatedValue = currentSender with { RecorderState = RecorderState.Ready, SynchronisationId = null, SeriesId = null};
                _resolver.ConnectedRecorders.TryUpdate(Context.ConnectionId, updatedValue, currentSender);
            }
            
            // The record is logged only when no unsent entry remains, using the synchronisation id
            // passed in by the last uploader.
            await _taskRecordService.AddLogToProjectBySynchronisationId(synchronisationId);
        }
    }
}
