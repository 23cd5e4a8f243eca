/*
 * Declares a store of connections keyed by string id, with binding and free-connection queries,
 * plus a map from broadcast instance ids to socket id groups.
 */
using System.Collections.Concurrent;

namespace TaskRecorder.WebMessagingHost.Connections;
public enum ConnectionMode
{
    Free,
    Direct
}
public interface IConnectionManager
{
    ICollection<string> GetAllConnectionIds();
    void AddConnection(Connection connection);
    void RemoveConnection(string id);
    Connection GetConnection(string id);
    void ClearConnections();
    void SetBindConnection(string connectionId);
    List<string> GetFreeConnection();
    void AddBroadcastInstance(string instanceId, ICollection<string> socketIds);
    void RemoveBroadcast(string instanceId);
    /// <summary>
    /// Reverse lookup: takes one socket id and returns the broadcast instance id tied to it.
    /// </summary>
    string GetBroadcastInstance(string socketId);
    void RemoveBroadcastSocket(string socketId);
}
