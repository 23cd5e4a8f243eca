/*
 * Keeps one SignalR hub connection at the configured InstanceUrl plus "/trhub". It passes server
 * pushes on to events and sends the recorder's state changes to the hub. The constructor, or
 * Reinitialize through Initialize, builds the connection, attaches a Closed handler that restarts
 * it after 1 s, and binds the server handlers. Nothing connects until InitConnection runs the
 * backoff start loop in the background. When InstanceUrl is empty the connection stays null, and
 * the start loop and every outgoing method return at once. Outgoing calls are awaited through
 * WaitForConnected.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.Requests;
using TaskRecorder.Shared.Services;

namespace TaskRecorder.Core.Services.Implementation;

public class SignalRService : ISignalRService, IEnableLogger
{
    private HubConnection _hubConnection;
    /// <summary>
    /// If a service isn't registered, its field is null. For _configurationService, the
    /// NullReferenceException this causes in CreateHubConnection is caught and logged by the
    /// constructor, which leaves _hubConnection null.
    /// </summary>
    private readonly IAppSettings _appSettings = Locator.Current.GetService<IAppSettings>()!;
    private readonly IConfigurationService _configurationService = Locator.Current.GetService<IConfigurationService>()!;

    #region Properties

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
    /// Null both when there is no connection and when the connection has not been started.
    /// </summary>
    public string ConnectionId => _hubConnection?.ConnectionId;
    /// <summary>
    /// False when the connection is null, as well as in every state other than Connected.
    /// </summary>
    public bool IsConnectionActive => _hubConnection?.State == HubConnectionState.Connected;
    /// <summary>
    /// Set only by InitConnection, and Reinitialize does not reset it, so it stays true across
    /// rebuilt connections.
    /// </summary>
    public bool ConnectionInit { get; private set; } = false;

    #endregion

    /// <summary>
    /// Builds and wires the connection but does not start it. Any failure is logged and swallowed,
    /// so the service still constructs, with a null connection.
    /// </summary>
    public SignalRService()
    {
        try
        {
            _hubConnection = CreateHubConnection();

            // With automatic reconnect enabled, Closed comes once the retry policy gives up or the
            // connection ends. The handler waits 1 s and runs the start loop again, whose retries
            // have no limit.
            _hubConnection.Closed += async error =>
            {
                this.Log().Error(error, "Close signalR connection");
                await Task.Delay(1000);
                await StartConnectionAsync();
            };

            BindSignalRServerHandlers();
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Error initializing signalR hub");
        }
    }

    /// <summary>
    /// Repeats the constructor's wiring for a fresh connection and does not start it. Starting
    /// happens only through InitConnection or the Closed handler.
    /// </summary>
    private void Initialize()
    {
        try
        {
            _hubConnection = CreateHubConnection();

            _hubConnection.Closed += async error =>
            {
                this.Log().Error(error, "Close signalR connection");
                await Task.Delay(1000);
                await StartConnectionAsync();
            };

            BindSignalRServerHandlers();
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Error initializing signalR hub");
        }
    }

    /// <summary>
    /// The old connection is disposed before the replacement is built. CreateHubConnection reads
    /// InstanceUrl again, so a changed URL takes effect here.
    /// </summary>
    public async Task Reinitialize()
    {
        if (_hubConnection != null)
        {
            await _hubConnection.DisposeAsync();
        }

        Initialize();
    }

    private HubConnection CreateHubConnection()
    {
        // Returning null here turns the start loop and every outgoing call into a no-op.
        if (string.IsNullOrEmpty(_configurationService.InstanceUrl))
        {
            return null;
        }

        // The path is appended as is, so an InstanceUrl ending in "/" yields a double slash before
        // "trhub".
        var connectionUrl = _configurationService.InstanceUrl + "/trhub";
        this.Log().Info("Build signalR hub connection with url: " + connectionUrl);
        return new HubConnectionBuilder()
            .WithUrl(connectionUrl, opts =>
            {
                // WebSockets is tried, with long polling as the fallback; server-sent events are
                // left out.
                opts.Transports = HttpTransportType.WebSockets | HttpTransportType.LongPolling;

                opts.HttpMessageHandlerFactory = (handler) =>
                {
                    if (handler is HttpClientHandler clientHandler)
                    {
                        // Limits the handshake to TLS 1.2 or 1.3. The callback accepts a server
                        // certificate only when there are no policy errors.
                        clientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                        clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                        clientHandler.ServerCertificateCustomValidationCallback +=
                            (_, _, _, errors) => { return errors == SslPolicyErrors.None; };
                    }

                    return handler;
                };
            })
            .WithAutomaticReconnect(new SignalRRetryPolicy())
            .Build();
    }

    /// <summary>
    /// Waits until the user dismisses the error box, then ends the process with exit code 0.
    /// </summary>
    private async Task ShowMessage()
    {
        var messageBox = MessageBoxManager.GetMessageBoxStandard(
            "Exception occured",
            "An unhandled exception just occurred: " + "Invalid PS URL. Please check config.txt file",
            ButtonEnum.Ok, Icon.Error,
            null, WindowStartupLocation.CenterScreen);
        await messageBox.ShowAsync();
        Environment.Exit(0);
    }

    /// <summary>
    /// Returns at once. The start loop runs on the thread pool and is not awaited, and it catches
    /// its own exceptions.
    /// </summary>
    public void InitConnection()
    {
        ConnectionInit = true;
        _ = Task.Run(StartConnectionAsync);
    }

    private async Task StartConnectionAsync()
    {
        if (_hubConnection == null) return;
        // Each failure doubles the wait, capped at 600 s. Failures 1 to 9 wait 2, 4, 8 … 512 s;
        // from the 10th, 2^10 = 1024 is capped to 600 s. The loop never stops while starts keep
        // failing.
        var retryCount = 0;
        while (true)
        {
            try
            {
                await _hubConnection.StartAsync();

                // Raised after the first start and after restarts from the Closed handler.
                // Automatic reconnects raise OnReconnected instead.
                OnConnected?.Invoke();
                this.Log().Info("Connected to signalR hub");
                break;
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Failed while reconnecting to signalR hub");

                retryCount++;
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryCount), 600)));
            }
        }
    }

    private void BindSignalRServerHandlers()
    {
        if (_hubConnection == null) return;

        // Subscribers see OnConnectionClose when an automatic reconnect begins. The Closed event
        // itself raises no service event.
        _hubConnection.Reconnecting += _ =>
        {
            OnConnectionClose?.Invoke();
            this.Log().Info("Reconnecting to signalR hub");
            return Task.CompletedTask;
        };

        _hubConnection.Reconnected += _ =>
        {
            OnReconnected?.Invoke();
            this.Log().Info("Reconnected to signalR hub");
            return Task.CompletedTask;
        };

        // Each hub method name is bound to one event. The generic argument types must match the
        // order and types of the server's arguments.
        _hubConnection.On("RecordSeriesUpdated",
            () => { OnRecorderSeriesUpdate?.Invoke(); });

        _hubConnection.On<TaskRecorderUnit>("RecorderInfoUpdated",
            recorderInfo => { OnTaskRecorderUpdated?.Invoke(recorderInfo); });

        _hubConnection.On<int, Guid, DateTime>("RecorderStartedRecord",
            (seriesId, synchronisationId, serverTime) =>
            {
                OnStartRecordingOnLinked?.Invoke(seriesId, synchronisationId, serverTime);
            });

        _hubConnection.On("RecorderPausedRecord",
            () => { OnPauseRecordingOnLinked?.Invoke(); });

        _hubConnection.On("RecorderCancelledRecord",
            () => { OnCancelRecordingOnLinked?.Invoke(); });

        _hubConnection.On("RecorderStoppedRecord",
            () => { OnStopRecordingOnLinked?.Invoke(); });

        _hubConnection.On("ConfirmSaveRecord",
            () => { OnConfirmSavingRecordOnLinked?.Invoke(); });

        _hubConnection.On<List<ClientsCollectionModel>>("StartSendData",
            clients => { OnSendDataStarted?.Invoke(clients); });

        _hubConnection.On<DateTime>("RecordTimeSync",
            serverTime => { OnTaskRecordTimeSynced?.Invoke(serverTime); });

        // Settings pushed by the server are applied straight to app settings instead of being
        // raised as an event.
        _hubConnection.On<TaskRecorderSettings>("UpdateRecorderSettings",
            settings => { _appSettings.UpdateAppSettings(settings); });

        _hubConnection.On("PolicyUpdated",
            () => { OnPolicyUpdated?.Invoke(); });
    }

    public async Task StartRecordingOnLinked(Guid recorderId, int taskRecordId, Guid synchronisationId)
    {
        if (_hubConnection == null) return;
        // InvokeAsync starts sending at once. WaitForConnected only awaits its outcome, so a call
        // made while disconnected fails right away.
        await WaitForConnected(_hubConnection.InvokeAsync("OnRecorderStartRecord",
            recorderId, taskRecordId, synchronisationId));
    }

    public async Task PauseRecordingOnLinked(Guid recorderId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("OnRecorderPauseRecord", recorderId));
    }

    public async Task StopRecordingOnLinked(Guid recorderId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("OnRecorderStopRecord", recorderId));
    }

    public async Task ConfirmSaveTaskRecordOnLinked(Guid recorderId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("OnConfirmSaveTaskRecord", recorderId));
    }

    public async Task CancelRecordingOnLinked(Guid recorderId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("OnRecorderCancelRecord", recorderId));
    }

    public async Task FinishUploadTaskRecord(Guid recorderId, List<ClientsCollectionModel> clients,
        Guid? synchronisationId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("OnRecorderUploadFinished",
            recorderId, clients, synchronisationId));
    }

    public async Task SetRecorderOnline(Guid recorderId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("SetRecorderOnline", recorderId));
    }

    public async Task SetRecorderOffline(Guid recorderId)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("SetRecorderOffline", recorderId));
    }

    public async Task SetRecorderMetaInfo(Guid recorderId, string recorderTimeZone)
    {
        if (_hubConnection == null) return;

        // Meta info goes as one request object, not as separate hub arguments.
        var requestParams = new SetMetaInfoRequest()
        {
            RecorderGuid = recorderId,
            TimeZoneId = recorderTimeZone
        };
        await WaitForConnected(_hubConnection.InvokeAsync("SetRecorderMetaInfo", requestParams));
    }

    public async Task RecorderHeartbeat(Guid recorderId, string recorderVersion)
    {
        if (_hubConnection == null) return;
        await WaitForConnected(_hubConnection.InvokeAsync("OnRecorderHeartbeat", recorderId,
            recorderVersion));
    }

    /// <summary>
    /// The caller's await ends when the hub call finishes and throws when it failed, at once for a
    /// call made while the connection is down. A separate background thread polls every 3 s until
    /// connected, and any exception on it is discarded.
    /// </summary>
    private async Task WaitForConnected(Task requiredMethod = null)
    {
        if (_hubConnection == null) return;
        
        // Yields once, so the rest of the method always runs as a continuation, off the caller's
        // synchronous path.
        await Task.Delay(1);
        // With no task passed in, the method only yields and returns.
        if (requiredMethod != null)
        {
            var th = new Thread(() =>
            {
                try
                {
                    while (_hubConnection.State != HubConnectionState.Connected)
                    {
                        this.Log().Info("Waiting for active signalr connection...");
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));
                    }

                    // Tasks from InvokeAsync are already running, so Start applies only to a task
                    // built unstarted with its constructor.
                    if (requiredMethod.Status == TaskStatus.Created)
                    {
                        requiredMethod.Start();
                    }
                    // Blocks this background thread until the task ends. The catch swallows the
                    // failure here, while the await below still rethrows it to the caller.
                    requiredMethod.Wait();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            th.Start();
            await requiredMethod;
        }
    }
}
