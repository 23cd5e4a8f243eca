/*
 * Tracks live socket connections by id, plus a broadcast table that maps an instance id to the
 * socket ids a message was broadcast to. SetBindConnection moves a connection to Direct, and
 * GetFreeConnection lists the ones still Free as broadcast targets. The broadcast table is filled
 * by AddBroadcastInstance and trimmed as sends fail or replies arrive. It is searched by socket id
 * to find which instance a reply belongs to. Both tables are concurrent dictionaries, so each
 * single call is atomic but a sequence of calls is not.
 */
using System.Collections.Concurrent;

namespace TaskRecorder.WebMessagingHost.Connections;

public class ConnectionManager : IConnectionManager
{
    private readonly ConcurrentDictionary<string, Connection> _connections = [];
    /// <summary>
    /// Holds at most one entry: AddBroadcastInstance clears the table before adding, and
    /// RemoveBroadcastSocket only replaces values under keys that already exist.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICollection<string>> _broadcasts = [];

    public void AddConnection(Connection connection)
    {
        _connections.TryAdd(connection.Id, connection);
    }

    public void RemoveConnection(string id)
    {
        _connections.TryRemove(id, out _);
    }

    public Connection? GetConnection(string id)
    {
        return _connections.GetValueOrDefault(id);
    }

    public void ClearConnections()
    {
        _connections.Clear();
    }

    public ICollection<string> GetAllConnectionIds()
    {
        return _connections.Keys;
    }

    public void SetBindConnection(string connectionId)
    {
        // The id must already be registered, because the indexer throws KeyNotFoundException for
        // an unknown id.
        _connections[connectionId].Mode = ConnectionMode.Direct;
    }

    public List<string> GetFreeConnection()
    {
        return _connections.Values.Where(x => x.Mode == ConnectionMode.Free).Select(x => x.Id).ToList();
    }

    public void AddBroadcastInstance(string instanceId, ICollection<string> socketIds)
    {
        _broadcasts.Clear();
        _broadcasts.TryAdd(instanceId, socketIds);
    }

    public void RemoveBroadcast(string instanceId)
    {
        _broadcasts.TryRemove(instanceId, out _);
    }

    public void RemoveBroadcastSocket(string socketId)
    {
        foreach (var (instanceId, socketIds) in _broadcasts)
        {
            if (socketIds.Contains(socketId))
            {
                // Stores a filtered copy instead of removing from the stored collection, so the
                // collection passed to AddBroadcastInstance is left unchanged. Assigning to a
                // ConcurrentDictionary while enumerating it is permitted.
                var updatedSocketIds = socketIds.Where(x => x != socketId).ToList();
                _broadcasts[instanceId] = updatedSocketIds;
            }
        }

    }
    public string? GetBroadcastInstance(string socketId)
    {
        foreach (var (instanceId, socketIds) in _broadcasts)
        {
            if (socketIds.Contains(socketId)) return instanceId;
        }
        return null;
    }
}
