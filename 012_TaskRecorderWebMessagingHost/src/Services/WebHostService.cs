/*
 * Relays messages over one WebSocket server between instance sockets, which register under an
 * instance id, and client sockets reached through SendDataToExtensionAsync. An instance payload is
 * decoded and sent to the live client sockets routed to its instance; when none is live, or every
 * send fails, it is broadcast to Free connections instead. Client messages go back to the
 * instances routed to the sending socket, and messages starting with '#' are service commands that
 * bind sockets and tabs in the router. Event-catch and broadcast commands inside instance payloads
 * divert client replies for a while. Instance payloads are processed one at a time, and sends to
 * instance sockets are serialized.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;

namespace TaskRecorder.WebMessagingHost.Services;

public class WebHostService : IHostedService
{
    const string WaitBrowserOperationKey = "#WaitStartBrowser#";
    /// <summary>
    /// Commands are matched by prefix, and the rest of the message after the key is the payload;
    /// for example '#BindSocket#i1#' binds the sender to instance 'i1'.
    /// </summary>
    const string BindSocketOperationKey = "#BindSocket#";
    const string DefaultDisconnectMessage = "{\"message\":\"disconnect\"}";
    const string CompleteMessage = "{\"message\":\"complete\"}";
    const string CheckMessage = "{\"message\":\"event not fired\"}";
    const string UndefinedMessage = "undefined";
    /// <summary>
    /// Delay in milliseconds before each queued instance payload starts processing.
    /// </summary>
    const int MessageDelayMs = 10;
    private readonly IWebSocketServer _webSocketServer;
    private readonly IRouter _router;
    private readonly IConnectionManager _connectionManager;
    private readonly ILogger<WebHostService> _logger;
    /// <summary>
    /// Maps each instance id to its registered instance socket; SendMessageAsync looks up its
    /// target here.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebSocket> _clients = [];
    /// <summary>
    /// Maps an instance socket's id to its instance id. It is used to skip instance sockets when
    /// sending to client sockets.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _instances = [];
    private readonly EventCatchWatcher _eventCatchWatcher = new();
    private readonly BroadcastManager _broadcastManager = new();
    /// <summary>
    /// Lets only one instance payload be processed at a time; a waiter gives up after 5 seconds and
    /// its payload is dropped.
    /// </summary>
    readonly SemaphoreSlim messageSemaphore = new(1, 1);
    /// <summary>
    /// Lets only one send at a time go to instance sockets.
    /// </summary>
    readonly SemaphoreSlim sendSemaphore = new(1, 1);

    public WebHostService(IWebSocketServer webSocketServer, IRouter router, IConnectionManager connectionManager, ILogger<WebHostService> logger)
    {
        _webSocketServer = webSocketServer;
        _router = router;
        _connectionManager = connectionManager;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("WebHost starting...");
        _webSocketServer.OnMessageReceived += (s, e) => SocketServer_OnMessageReceived(s, e);
        _webSocketServer.OnInstanceMessageReceived += (s, e) => SocketServer_OnMessageInstanceReceived(s, e);
        _webSocketServer.OnDisconnect += (s, e) => SocketServer_OnDisconnect(s, e);
        // The server runs on a thread-pool task that is not awaited, so StartAsync completes
        // without waiting for the server loop.
        _ = Task.Run(_webSocketServer.StartServerAsync, cancellationToken);
        _logger.LogInformation("WebHost started.");
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Server stopping...");
        _webSocketServer.StopServer();
        _logger.LogInformation("WebHost stopped.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A RegisterInstanceId message makes the sending socket the instance's socket and acknowledges
    /// with the complete message. A Message message stops broadcast handling for the instance, then
    /// decodes Data from base64 to UTF-8 JSON and queues it. Invalid JSON or invalid base64 makes
    /// the deserializer or Convert throw.
    /// </summary>
    private async Task SocketServer_OnMessageInstanceReceived(object? sender, ConnectionMessage e)
    {
        var message = JsonSerializer.Deserialize<WebHostSocketMessage>(e.Message);
        if (message == null) return;
        if (message.MessageType == WebHostMessageType.RegisterInstanceId)
        {
            var instanceId = message.InstanceId;
            // The old socket is removed before adding the new one; TryAdd alone would keep the
            // earlier socket when an instance registers again.
            _clients.TryRemove(instanceId, out var _);
            _router.CreateInstance(instanceId);
            _clients.TryAdd(instanceId, e.Socket);
            // TryAdd keeps the first instance id recorded for a socket id.
            _instances.TryAdd(e.SocketId, instanceId);
            await SendMessageAsync(instanceId, new DataMessage(CompleteMessage));
        }
        if (message.MessageType == WebHostMessageType.Message)
        {
            _broadcastManager.StopHandling(message.InstanceId);
            var data = Convert.FromBase64String(message.Data);
            var jsonString = Encoding.UTF8.GetString(data);
            DataMessageHandler(message.InstanceId, jsonString);
        }
    }

    private async Task SocketServer_OnMessageReceived(object? sender, ConnectionMessage e)
    {
        if (string.IsNullOrEmpty(e.Message) || e.Message.Equals(UndefinedMessage, StringComparison.InvariantCultureIgnoreCase)) return;
        var message = e.Message;
        // Indexing the first character is safe because empty messages returned above.
        if (message[0] == '#')
        {
            ServiceMessageHandler(message, e.SocketId);
            return;
        }

        // While watch mode is on, every non-command message goes to the watcher and none reaches
        // an instance.
        if (_eventCatchWatcher.IsWatch)
        {
            _eventCatchWatcher.HandleEventCatch(message);
            return;
        }

        var dataMessage = new DataMessage(message);

        // A true result means the broadcast manager consumed the message; otherwise broadcastData
        // may still name an instance to forward it to.
        if (_broadcastManager.HandleBroadcastSocketMessage(e.SocketId, message, out var broadcastData))
        {
            return;
        }
        if (broadcastData != null && broadcastData.InstanceId is not null)
        {
            // AttachUrl also routes this socket to that instance, so its later messages follow the
            // normal route.
            if (broadcastData.BroadcastFunctions == BroadcastFunctions.AttachUrl)
                _router.AddSocket(broadcastData.InstanceId, e.SocketId);

            await SendMessageAsync(broadcastData.InstanceId, dataMessage);
            return;
        }

        var instanceIds = _router.GetInstanceIdsFromSocket(e.SocketId);
        // A socket with no route either has a click event, which goes to every instance and is
        // stored for a later Check, or is treated as a reply to a broadcast. For example, after a
        // broadcast from i1 to [s1, s2], s1's reply reaches i1 and removes the entry, so a later
        // reply from s2 finds no instance and is dropped.
        if (instanceIds.Count == 0)
        {
            if (IsEventCatcherClick(message))
            {
                instanceIds = _router.GetInstanceIds();
                _eventCatchWatcher.IsCatch = true;
                _eventCatchWatcher.Message = message;
            }
            else
            {
                var instanceId = _connectionManager.GetBroadcastInstance(e.SocketId);
                if (!string.IsNullOrEmpty(instanceId))
                {
                    _connectionManager.RemoveBroadcast(instanceId);
                    await SendMessageAsync(instanceId, dataMessage);
                }
            }
        }
        // Sends go one at a time, each awaited, in reverse of the list's order.
        foreach (var instance in instanceIds.Reverse<string>())
        {
            await SendMessageAsync(instance, dataMessage);
        }
    }

    /// <summary>
    /// Only the first instance routed to the socket is told. Routes stay in place until
    /// DataMessageHandler finds the socket closed and prunes it.
    /// </summary>
    private async Task SocketServer_OnDisconnect(object? sender, string socketId)
    {
        var instanceId = _router.GetInstanceIdFromSocket(socketId);
        if (!string.IsNullOrEmpty(instanceId))
        {
            await SendMessageAsync(instanceId, new DataMessage(DefaultDisconnectMessage));
        }
    }

    /// <summary>
    /// The WaitStartBrowser payload is a JSON array of string pairs. For example,
    /// '#WaitStartBrowser#[["i1","7"]]' routes the sender to i1 with tab "7" and marks the
    /// connection Direct, so it stops being a Free broadcast target. SetBindConnection throws if
    /// the socket was never added to the connection manager.
    /// </summary>
    private void ServiceMessageHandler(string message, string socketId)
    {
        if (message.StartsWith(WaitBrowserOperationKey))
        {
            var pairsJson = message.Replace(WaitBrowserOperationKey, string.Empty);
            var pairs = JsonSerializer.Deserialize<string[][]>(pairsJson);
            if (pairs == null)
            {
                return;
            }
            foreach (var pair in pairs)
            {
                // The list pattern matches arrays of exactly two elements; any other length is
                // skipped.
                if (pair is not [var instance, var tabId])
                {
                    continue;
                }

                _router.AddSocket(instance, socketId);
                _router.AddTab(instance, socketId, tabId);
                _connectionManager.SetBindConnection(socketId);
                _logger.LogTrace("_connectionManager binded connection.");
            }
        }

        if (message.StartsWith(BindSocketOperationKey))
        {
            // For '#BindSocket#i1#', Replace leaves 'i1#' and Trim('#') gives 'i1'.
            var instanceId = message.Replace(BindSocketOperationKey, string.Empty);
            if (string.IsNullOrEmpty(instanceId))
            {
                _logger.LogTrace("Binding failed. Service message processing done.");
                return;
            }
            _router.AddSocket(instanceId.Trim('#'), socketId);
        }
        _logger.LogTrace("{SocketId}: Service message processing done.", socketId);
        return;
    }

    /// <summary>
    /// Returns at once; the work runs on a thread-pool task. It picks the target sockets, splits
    /// them into live and dead, prunes the dead ones, and sends to the live ones. It falls back to
    /// a broadcast when none are live or every send failed. Any exception, including the
    /// SocketException BroadcastHandlerAsync throws when it finds no target, is reported to the
    /// instance as {"error":"Error. &lt;message&gt;"}.
    /// </summary>
    private void DataMessageHandler(string instanceId, string jsonString)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(MessageDelayMs);
            if (!await messageSemaphore.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                return;
            }
            try
            {
                var socketIds = _router.GetSocketIds(instanceId);
                socketIds = await HandleCommonFunctions(instanceId, jsonString, socketIds);

                var errorCount = 0;

                // すべてのsocketIdsを処理する前に、無効化されたソケットIDを除外
                var activeSocketIds = new List<string>();
                var inactiveSocketIds = new List<string>();

                // Distinct drops the duplicates the router can return for one socket.
                foreach (string socketId in socketIds.Distinct<string>())
                {
                    // インスタンス側のソケットはスキップ
                    if (_instances.ContainsKey(socketId))
                        continue;

                    var connection = _connectionManager.GetConnection(socketId);
                    // A socket with no connection entry counts as inactive, just like one whose
                    // state is not Open.
                    if (connection != null && connection.Socket.State == WebSocketState.Open)
                    {
                        activeSocketIds.Add(socketId);
                    }
                    else
                    {
                        inactiveSocketIds.Add(socketId);
                    }
                }

                // 無効化されたソケットを削除
                foreach (var inactiveId in inactiveSocketIds)
                {
                    // Router.RemoveSocket(string) prunes the socket from every instance, not only
                    // this one.
                    _router.RemoveSocket(inactiveId);
                    _connectionManager.RemoveConnection(inactiveId);
                }

                // アクティブなソケットがない場合
                if (activeSocketIds.Count == 0)
                {
                    // Returning inside the try still runs the finally, which releases
                    // messageSemaphore.
                    await BroadcastHandlerAsync(instanceId, jsonString);
                    return;
                }

                // アクティブなソケットにメッセージを送信
                foreach (var socketId in activeSocketIds)
                {
                    try
                    {
                        // Only SocketException is caught here. Any other exception goes to the
                        // outer catch and skips the remaining sockets.
                        await _webSocketServer.SendDataToExtensionAsync(socketId, jsonString);
                    }
                    catch (System.Net.Sockets.SocketException socketException)
                    {
                        _logger.LogWarning("Failed to send to socket {SocketId}: {Message}",
                            socketId, socketException.Message);

                        // 送信に失敗したソケットを削除
                        _router.RemoveSocket(socketId);
                        _connectionManager.RemoveConnection(socketId);
                        errorCount++;
                    }
                }

                // すべてのソケットでエラーが発生した場合
                if (errorCount >= activeSocketIds.Count)
                {
                    // Reached when every send failed; for example, with 2 active sockets that both
                    // throw, errorCount is 2 and the payload is broadcast.
                    await BroadcastHandlerAsync(instanceId, jsonString);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing message for instance {InstanceId}", instanceId);
                var error = new
                {
                    error = "Error. " + ex.Message
                };
                var errorMessage = new DataMessage(JsonSerializer.Serialize(error));
                await SendMessageAsync(instanceId, errorMessage);
            }
            finally
            {
                messageSemaphore.Release();
            }
        });
    }

    /// <summary>
    /// When the payload is an event-catch or broadcast command, the target set widens to every
    /// connection. Both checks run, so one payload can trigger both. Highlight is acknowledged with
    /// the complete message before broadcast handling starts, and StartHandling receives an array
    /// copy of the ids.
    /// </summary>
    private async Task<ICollection<string>> HandleCommonFunctions(string instanceId, string jsonString, ICollection<string> socketIds)
    {
        var eventCatchFunction = EventCatchWatcher.GetEventCatchFunction(jsonString);
        if (eventCatchFunction != EventCatchFunction.None)
        {
            socketIds = _connectionManager.GetAllConnectionIds();
            await HandleEventCatcherLoopAsync(instanceId, eventCatchFunction);
        }

        var broadcastFunction = BroadcastManager.GetBroadcastFunction(jsonString);
        if (broadcastFunction != BroadcastFunctions.None)
        {
            socketIds = _connectionManager.GetAllConnectionIds();
            if (broadcastFunction == BroadcastFunctions.Highlight)
            {
                var receive = new DataMessage(CompleteMessage);
                await SendMessageAsync(instanceId, receive);
            }
            _broadcastManager.StartHandling(instanceId, socketIds.ToArray());
        }
        return socketIds;
    }

    /// <summary>
    /// Start turns watch mode on, and Stop resets the watcher; each is acknowledged with the
    /// complete message. Check replies with the caught click message if there is one, and otherwise
    /// with the "event not fired" message.
    /// </summary>
    private async Task HandleEventCatcherLoopAsync(string instanceId, EventCatchFunction eventCatchFunction)
    {
        if (eventCatchFunction == EventCatchFunction.Start)
        {
            _eventCatchWatcher.IsWatch = true;
            var receive = new DataMessage(CompleteMessage);
            await SendMessageAsync(instanceId, receive);
        }

        if (eventCatchFunction == EventCatchFunction.Check)
        {
            if (_eventCatchWatcher.IsCatch)
            {
                // Wherever this class sets IsCatch, it also sets Message.
                var receive = new DataMessage(_eventCatchWatcher.Message!);
                await SendMessageAsync(instanceId, receive);
            }
            else
            {
                var receive = new DataMessage(CheckMessage);
                await SendMessageAsync(instanceId, receive);
            }
        }

        if (eventCatchFunction == EventCatchFunction.Stop)
        {
            _eventCatchWatcher.Reset();
            var receive = new DataMessage(CompleteMessage);
            await SendMessageAsync(instanceId, receive);
        }
    }

    /// <summary>
    /// Gets the targets from GetBroadcastSockets and throws SocketException when there are none, so
    /// DataMessageHandler reports an error. It records the instance as the one awaiting a reply,
    /// replacing any earlier entry, and skips instance sockets. Sockets whose send fails are
    /// dropped from that entry. It throws again only when the error count equals the number of
    /// targets.
    /// </summary>
    private async Task BroadcastHandlerAsync(string instanceId, string jsonString)
    {
        var broadcastSocketIds = GetBroadcastSockets(jsonString);
        if (broadcastSocketIds.Count == 0)
            throw new System.Net.Sockets.SocketException();

        _connectionManager.AddBroadcastInstance(instanceId, broadcastSocketIds);
        var errorCount = 0;
        foreach (var socketId in broadcastSocketIds)
        {
            if (_instances.ContainsKey(socketId))
                continue;
            try
            {
                await _webSocketServer.SendDataToExtensionAsync(socketId, jsonString);
            }
            catch
            {
                _connectionManager.RemoveBroadcastSocket(socketId);
                errorCount++;
            }
        }
        if (broadcastSocketIds.Count == errorCount)
            throw new System.Net.Sockets.SocketException();
    }

    private List<string> GetBroadcastSockets(string jsonString)
    {
        var socketIds = new List<string>();
        var node = JsonNode.Parse(jsonString);
        // A missing tabId gives null, and a value that is not a number makes GetValue throw.
        var tabId = node!["tabId"]?.GetValue<int?>();
        // Only tabId 0 selects targets, and then every Free connection is taken. For example,
        // {"tabId":0} targets all Free connections, while {"tabId":5} gives an empty list.
        if (tabId == 0)
        {
            socketIds.AddRange(_connectionManager.GetFreeConnection());
        }
        return socketIds;
    }

    private bool IsEventCatcherClick(string jsonString)
    {
        if (string.IsNullOrWhiteSpace(jsonString))
            return false;

        try
        {
            var node = JsonNode.Parse(jsonString);
            // A non-string eventType or unparsable JSON throws, and the catch turns that into
            // false.
            var eventType = node?["message"]?["eventType"]?.GetValue<string>();
            return eventType == "ClickElement";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when no instance socket is registered for the id, and swallows send errors.
    /// </summary>
    private async Task SendMessageAsync(string instanceId, DataMessage data)
    {
        if (_clients.TryGetValue(instanceId, out var instanceSocket))
        {
            // WebSocket allows only one outstanding SendAsync at a time, so concurrent callers
            // wait here.
            await sendSemaphore.WaitAsync();
            try
            {
                // The payload is sent as the UTF-8 text of PipeData.ToString(), so a string
                // payload goes out unchanged.
                await instanceSocket.SendAsync(Encoding.UTF8.GetBytes(data.PipeData.ToString()!), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch { }
            finally
            {
                sendSemaphore.Release();
            }
        }
    }
}

/// <summary>
/// Wraps one payload bound for an instance socket; SendMessageAsync sends the payload's ToString
/// text.
/// </summary>
public class DataMessage
{
    public DataMessage(object pipeData)
    {
        PipeData = pipeData;
    }

    public object PipeData { get; set; }
}

/// <summary>
/// The JSON shape read from instance sockets. Data holds base64-encoded UTF-8 JSON and is decoded
/// only for the Message type. Deserialization fails when the required InstanceId or Data is
/// missing.
/// </summary>
public class WebHostSocketMessage
{
    public WebHostMessageType MessageType { get; set; }
    public required string InstanceId { get; set; }
    public required string Data { get; set; }
}
