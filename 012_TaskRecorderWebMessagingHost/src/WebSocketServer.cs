using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;

namespace TaskRecorder.WebMessagingHost;

/// <summary>
/// WebSocket server that performs InProcess communications between different windows/processes
/// </summary>
public class WebSocketServer : IWebSocketServer
{
  private const string IpAddress = "127.0.0.1";
  private const int DefaultPort = 24654;
  private const int ClientBufferSize = 1000000;
  private const char InstanceMessagePrefix = '$';

  private static readonly Encoding _messageEncoding = Encoding.UTF8;

  private static readonly TimeSpan _disconnectDelay = TimeSpan.FromSeconds(1);

  private readonly HttpListener _httpListener = new HttpListener();

  private readonly IConnectionManager _connectionManager;
  private readonly ILogger<WebSocketServer> _logger;
  private readonly IRouter _router;
  private readonly int _port;
  private bool _serverRunning = true;

  /// <summary>
  /// WebSocket server constructor that sets the dependencies 
  /// </summary>
  /// <param name="connectionManager">ConnectionManager provided.</param>
  /// <param name="logger">ILogger to initialize</param>
  /// <param name="router">Router injected.</param>
  /// <param name="configuration">Configuration.</param>
  public WebSocketServer(IConnectionManager connectionManager, ILogger<WebSocketServer> logger, IRouter router, IConfiguration configuration)
  {
    _connectionManager = connectionManager;
    _logger = logger;
    _port = configuration.GetValue<int?>("WebHostConfig:Port") ?? DefaultPort;
    _router = router;
  }

  /// <summary>
  /// Event handler for when the server receives messages.
  /// </summary>
  public event EventHandler<ConnectionMessage> OnMessageReceived;

  /// <summary>
  /// Event handler for when the server receives broadcasted messages.
  /// </summary>
  public event EventHandler<ConnectionMessage> OnInstanceMessageReceived;

  /// <summary>
  /// Event handle for when sockets disconnect.
  /// </summary>
  public event EventHandler<string> OnDisconnect;

  /// <summary>
  /// Starts the server.
  /// </summary>
  public async Task StartServerAsync()
  {
    var prefix = $"http://{IpAddress}:{_port}/";
    _httpListener.Prefixes.Add(prefix);

    _httpListener.Start();

    _logger.LogInformation("Server started. Listening on: {Prefix}.", prefix);

    while (_serverRunning)
    {
      var listenerContext = await _httpListener.GetContextAsync();

      if (listenerContext.Request.IsWebSocketRequest)
      {
        WebSocketContext webSocketContext;
        try
        {
          webSocketContext = await listenerContext.AcceptWebSocketAsync(null);
        }
        catch (Exception ex)
        {
          _logger.LogError(ex, "WebSocket handshake failed: {Message}", ex.Message);
          continue;
        }

        var webSocket = webSocketContext.WebSocket;

#pragma warning disable CS4014 // Hey, we actually want this to happen in a different thread.
        _ = Task.Run(() => HandleClientAsync(webSocket));
#pragma warning restore CS4014
      }
      else
      {
        listenerContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
        _logger.LogWarning("HTTP request received. Request IP: {Ip}", listenerContext.Request.RemoteEndPoint.Address);
        listenerContext.Response.Close();
      }
    }
  }

  /// <summary>
  /// Stops the server.
  /// </summary>
  public void StopServer()
  {
    _serverRunning = false;
    _httpListener.Close();
    _connectionManager.ClearConnections();
    _logger.LogInformation("Server stopped.");
  }

  /// <summary>
  /// Sends a data packet to specified WebSocket/browser.
  /// </summary>
  /// <param name="socketId">Guid of the specified socket.</param>
  /// <param name="sourceMessage">The encoded bytes to send.</param>
  /// <returns>Task object.</returns>
  /// <exception cref="SocketException">If the socket/connection is not registered or is closed, throws a SocketException.</exception>
  public async Task SendDataToExtensionAsync(string socketId, string sourceMessage)
  {
    var webSocket = _connectionManager.GetConnection(socketId);
    if (webSocket == null || webSocket.Socket.State != WebSocketState.Open) throw new SocketException();

    var responseBytes = _messageEncoding.GetBytes(sourceMessage);
    await webSocket.Socket.SendAsync(new ArraySegment<byte>(responseBytes), WebSocketMessageType.Text, true, CancellationToken.None);
  }

  private async Task HandleClientAsync(WebSocket webSocket)
  {
    var clientId = Guid.NewGuid().ToString("N");
    var connection = new Connection
    {
      Id = clientId,
      Mode = ConnectionMode.Free,
      Socket = webSocket,
    };

    try
    {
      _connectionManager.AddConnection(connection);

      _logger.LogInformation("Client {Id} connected.", clientId);

      var buffer = new byte[ClientBufferSize];
      var multiMessageCache = new StringBuilder();
      var decoder = _messageEncoding.GetDecoder();

      while (webSocket.State == WebSocketState.Open)
      {
        var receiveResult = await webSocket.ReceiveAsync(buffer, CancellationToken.None);

        if (receiveResult.MessageType == WebSocketMessageType.Text)
        {
          // The decoder is flushed only at the end of a message, so a character split across
          // frames is decoded whole.
          var chunkChars = new char[decoder.GetCharCount(buffer, 0, receiveResult.Count, receiveResult.EndOfMessage)];
          var chunkCharCount = decoder.GetChars(buffer, 0, receiveResult.Count, chunkChars, 0, receiveResult.EndOfMessage);
          _ = multiMessageCache.Append(chunkChars, 0, chunkCharCount);

          if (!receiveResult.EndOfMessage)
          {
            continue;
          }

          var message = multiMessageCache.ToString();

          if (message.Length > 0 && message.StartsWith(InstanceMessagePrefix))
          {
            OnInstanceMessageReceived?.Invoke(this, new ConnectionMessage { SocketId = clientId, Message = message.Trim(['$', '\0']).Split(InstanceMessagePrefix)[0], Socket = webSocket });
          }
          else
          {
            OnMessageReceived?.Invoke(this, new ConnectionMessage { SocketId = clientId, Message = message.Trim('\0') });
          }

          multiMessageCache.Clear();
        }

        if (receiveResult.MessageType == WebSocketMessageType.Close)
        {
          await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        }
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Exception: {Message}", ex.Message);
    }
    finally
    {
      OnDisconnect?.Invoke(this, clientId);

      // ms daley to allow clean up.
      await Task.Delay(_disconnectDelay);

      _router.RemoveSocket(clientId);
      _connectionManager.RemoveConnection(clientId);

      webSocket.Dispose();
      _logger.LogInformation("Client {Id} disconnected.", clientId);
    }
  }
}
