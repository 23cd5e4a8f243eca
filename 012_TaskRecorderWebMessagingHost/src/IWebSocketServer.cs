/*
 * Declares a WebSocket server that starts and stops, raises events for incoming messages and
 * disconnects, and sends a string to one socket by id.
 */
using TaskRecorder.WebMessagingHost.Connections;

namespace TaskRecorder.WebMessagingHost;
public interface IWebSocketServer
{
    event EventHandler<ConnectionMessage> OnInstanceMessageReceived;
    event EventHandler<ConnectionMessage> OnMessageReceived;
    event EventHandler<string> OnDisconnect;
    Task StartServerAsync();
    void StopServer();
    Task SendDataToExtensionAsync(string socketId, string sourceMessage);
}
