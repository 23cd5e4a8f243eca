/*
 * Carries one received text message with the sending socket's id and, optionally, the socket
 * itself.
 */
using System.Net.WebSockets;

namespace TaskRecorder.WebMessagingHost.Connections;

public class ConnectionMessage
{
    public required string SocketId { get; init; }
    public required string Message { get; init; }
    public WebSocket? Socket { get; init; }
}
