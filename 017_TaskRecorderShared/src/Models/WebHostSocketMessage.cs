/*
 * Socket message for the web host, holding a message type, an instance id and a string payload.
 * Both strings must be set when the object is initialized.
 */
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models;

public class WebHostSocketMessage
{
    public WebHostMessageType MessageType { get; set; }
    public required string InstanceId { get; set; }
    public required string Data { get; set; }
}
