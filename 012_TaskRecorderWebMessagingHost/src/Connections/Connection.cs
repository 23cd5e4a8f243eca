/*
 * Holds one socket connection's id, its WebSocket and its current binding mode.
 */
using System.Net.WebSockets;

namespace TaskRecorder.WebMessagingHost.Connections;

public class Connection
{
    public required string Id { get; init; }
    public required WebSocket Socket { get; init; }
    public ConnectionMode Mode { get; set; }
}
