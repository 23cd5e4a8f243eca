/*
 * Holds the sockets a watch covers, plus the instance id and reply kind that are set once a reply
 * is recognised.
 */
namespace TaskRecorder.WebMessagingHost.Services;

internal class BroadcastAction
{
  internal bool IsWatch { get; set; }

  internal required string[] SocketIds { get; set; }

  internal string InstanceId { get; set; }

  internal BroadcastFunctions BroadcastFunctions { get; set; }

  internal bool IncludeSocket(string socketId)
  {
    return SocketIds.Contains(socketId);
  }
}
