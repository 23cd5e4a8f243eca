/*
 * Sends messages to a local web host over one shared WebSocket and returns the host's reply as a
 * string. SendAndAwaitPipeResponseAsync connects on demand, wraps each message as Base64 UTF-8
 * inside a '$'-prefixed JSON envelope tagged with this instance's id, and waits for the next
 * frame. A background reader started by ConnectToWebHostAsync completes whatever
 * _pendingMessageResponse is current, so a semaphore lets only one request wait at a time. Most
 * failures become the "{}" default reply, while a disconnect reply or a WebSocketException causes
 * a reconnect and a resend.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.JsonServices;
using TaskRecorder.Shared.Services;

namespace TaskRecorder.Core.Services.WebHostService;

public class WebHostMessageSocketService : IWebHostMessageService
{
    #region Public interface

    /// <summary>
    /// Called on each connect or reconnect to create the client, so a replacement takes effect from
    /// the next connect on.
    /// </summary>
    public Func<IWebSocketClient> WebSocketClientWrapperFactory { get; set; } = () => new WebSocketClientWrapper();

    /// <summary>
    /// A 32-character hex id, fixed for the object's lifetime and carried by the handshake and
    /// every envelope.
    /// </summary>
    public string GetInstanceId()
    {
        return _instanceId;
    }

    public void ManualReset()
    {
        _ = Task.Run(() => SendDefaultResponseOnTimeoutAsync(0, default));
    }

    public async Task<string> SendMessageAndWaitSourceAsync(object message, CancellationToken cancellationToken = default)
    {
        return await SendAndAwaitPipeResponseAsync(message, cancellationToken).ConfigureAwait(false);
    }

    public async Task<JsonObject> SendMessageAndWaitAsync(object message, CancellationToken cancellationToken = default)
    {
        var pipeResult = await SendAndAwaitPipeResponseAsync(message, cancellationToken).ConfigureAwait(false);

        return new JsonObject(pipeResult);
    }

    #endregion

    #region Private interface

    private const string SpinnerResourceName = "ObsaNex.Helpers.Images.Spinner.gif";


    private string _instanceId = GenerateNewId();
    private readonly SemaphoreSlim _messageProcessingLock = new(1, 1);


    private volatile WebHostConnectStatus _connectedStatus;
    private IWebSocketClient? _clientWebSocket;

    private CancellationTokenSource _cancellationTokenSourceMessageReader = new();
    /// <summary>
    /// The reader completes whatever source is stored here with the next full frame; while it is
    /// null, incoming frames are dropped.
    /// </summary>
    private TaskCompletionSource<string>? _pendingMessageResponse;

    private const int DefaultTimeoutMilliseconds = 60000;
    private const int ConnectWaitDelayMilliseconds = 100;

    private const int DefaultPort = 24654;
    private const int DefaultMessageSize = 16 * 1024;

    private const char InstanceMessagePrefix = '$';

    private async Task<string> SendAndAwaitPipeResponseAsync(object message, CancellationToken cancellationToken)
    {
        await _messageProcessingLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ConnectToWebHostAsync().ConfigureAwait(false);
        }
        catch
        {
            // A connect failure releases the lock and propagates instead of becoming the default
            // reply.
            _messageProcessingLock.Release();
            throw;
        }
        // A socket that exists but is not open yields "{}", and the reset status makes the next
        // call reconnect.
        if (_clientWebSocket is null || _clientWebSocket.State != WebSocketState.Open)
        {
            _connectedStatus = WebHostConnectStatus.NotConnected;
            _messageProcessingLock.Release();
            return GetDefaultResponse();
        }
        var lockHeld = true;
        try
        {
            var pipeMessage = message.ToString();
            // Example: the message "ping" travels as Data "cGluZw==" inside the serialized
            // envelope, with '$' prepended.
            var socketMessage = new WebHostSocketMessage()
            {
                MessageType = WebHostMessageType.Data,
                Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(pipeMessage)),
                InstanceId = _instanceId
            };
            var completeMessage = $"{InstanceMessagePrefix}{JsonSerializer.Serialize(socketMessage)}";
            // The source is created before sending so that a fast reply finds something to
            // complete; RunContinuationsAsynchronously keeps the awaiting code off the reader's
            // thread.
            _pendingMessageResponse = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            await _clientWebSocket.SendAsync(
                Encoding.UTF8.GetBytes(completeMessage),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken: CancellationToken.None);

            // Only the caller's token bounds this wait. Cancelling it throws into the general
            // catch below, so the caller gets "{}" instead of an exception.
            var response = await _pendingMessageResponse.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (response == "{\"message\":\"disconnect\"}")
            {
                throw new WebSocketException("Reconnect and resend message.");
            }
            return response;
        }
        catch(WebSocketException)
        {
            // The lock is released before the resend because the resend takes it again; lockHeld
            // false stops finally from releasing it twice, and if Reconnect throws, finally still
            // releases it.
            await Reconnect().ConfigureAwait(false);
            _pendingMessageResponse = null;
            lockHeld = false;
            _messageProcessingLock.Release();
            return await SendAndAwaitPipeResponseAsync(message, cancellationToken);
        }
        catch (Exception)
        {
            return GetDefaultResponse();
        }
        finally
        {
            if (lockHeld)
            {
                _pendingMessageResponse = null;
                _messageProcessingLock.Release();
            }
        }
    }

    private async Task Reconnect()
    {
        // Resetting the status stops ConnectToWebHostAsync from returning early as already
        // connected.
        _connectedStatus = WebHostConnectStatus.NotConnected;
        await ClearBuffer();
        await ConnectToWebHostAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reads and discards incoming frames for about 100 ms, so that stale replies are not taken as
    /// the answer to the resent message; the timeout ends the loop through an exception that is
    /// swallowed.
    /// </summary>
    private async Task ClearBuffer()
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(DefaultMessageSize);

        try
        {
            using var localCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            while (!localCts.IsCancellationRequested)
            {
                await _clientWebSocket.ReceiveAsync(buffer, localCts.Token);
            }
        }
        catch
        {
            
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private async Task ConnectToWebHostAsync()
    {
        // Another call is in the middle of connecting, so this one waits in 100 ms steps and then
        // takes that outcome.
        while (_connectedStatus == WebHostConnectStatus.Connecting)
        {
            await Task.Delay(ConnectWaitDelayMilliseconds).ConfigureAwait(false);
        }

        if (_connectedStatus == WebHostConnectStatus.Connected)
        {
            return;
        }

        // Cancelling the old token stops the previous reader before its socket is disposed, and a
        // new source is made for the next reader.
        if (_clientWebSocket is not null)
        {
            _cancellationTokenSourceMessageReader.Cancel();
            _cancellationTokenSourceMessageReader.Dispose();
            _cancellationTokenSourceMessageReader = new CancellationTokenSource();

            _clientWebSocket.Dispose();
            _clientWebSocket = null;
        }

        _connectedStatus = WebHostConnectStatus.Connecting;

        var buffer = ArrayPool<byte>.Shared.Rent(DefaultMessageSize);
        var readerOwnsBuffer = false;
        Array.Clear(buffer, 0, DefaultMessageSize);
        try
        {
            // One 60-second budget covers both the socket connect and the wait for the handshake
            // reply.
            using var timeoutConnectCancellation = new CancellationTokenSource(DefaultTimeoutMilliseconds);

            _clientWebSocket = WebSocketClientWrapperFactory();
            var uri = new Uri($"ws://127.0.0.1:{DefaultPort}");
            await _clientWebSocket.ConnectAsync(uri, timeoutConnectCancellation.Token);
            var handshakeMessage = new WebHostSocketMessage()
            {
                MessageType = WebHostMessageType.IntroduceSelf,
                Data = _instanceId,
                InstanceId = _instanceId
            };
            // The first frame the reader receives, whatever its content, completes the handshake;
            // a receive error also completes it, with "{}".
            _pendingMessageResponse = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var handshakeMessageToSend = $"{InstanceMessagePrefix}{JsonSerializer.Serialize(handshakeMessage)}";

            await _clientWebSocket.SendAsync(
               Encoding.UTF8.GetBytes(handshakeMessageToSend),
               WebSocketMessageType.Text,
               endOfMessage: true,
               cancellationToken: CancellationToken.None);

            var readerSocket = _clientWebSocket;
            var readerToken = _cancellationTokenSourceMessageReader.Token;
            // From here on the reader task owns the buffer and returns it to the pool when it
            // exits, so finally must not return it.
            readerOwnsBuffer = true;
            _ = Task.Run(async () =>
            {
                while (!readerToken.IsCancellationRequested)
                {
                    try
                    {
                        var current = new StringBuilder();
                        WebSocketReceiveResult result;
                        // A message may span several frames, and their parts are appended until
                        // EndOfMessage.
                        do
                        {
                            result = await readerSocket.ReceiveAsync(buffer, readerToken);
                            var part = Encoding.UTF8.GetString(buffer[..result.Count]);
                            current.Append(part);
                        }
                        while (!result.EndOfMessage);

                        var fullMessage = current.ToString();
                        _pendingMessageResponse?.TrySetResult(fullMessage);
                    }
                    catch
                    {
                        // On a receive error the waiting request gets "{}". The loop ends once the
                        // socket is no longer open or the token is cancelled.
                        _pendingMessageResponse?.TrySetResult(GetDefaultResponse());
                        if (readerSocket.State != WebSocketState.Open)
                        {
                            break;
                        }
                    }
                }
                ArrayPool<byte>.Shared.Return(buffer);
            }, readerToken);

            await _pendingMessageResponse.Task.WaitAsync(timeoutConnectCancellation.Token).ConfigureAwait(false);
            _connectedStatus = WebHostConnectStatus.Connected;
        }
        catch (Exception ex)
        {
            // ErrorConnected is neither Connecting nor Connected, so the next call starts a new
            // connection attempt.
            _connectedStatus = WebHostConnectStatus.ErrorConnected;
            throw new Exception("Connection error.", ex);
        }
        finally
        {
            if (!readerOwnsBuffer)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    private async Task SendDefaultResponseOnTimeoutAsync(int timeout, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private static string GetDefaultResponse()
    {
        return "{}";
    }

    private static string GenerateNewId()
    {
        return Guid.NewGuid().ToString("N");
    }

    #endregion
}
