/*
 * Keeps an in-memory map from each instance id to the sockets routed to it and the tab ids
 * recorded on each socket, and answers lookups in both directions. Mutating methods take the write
 * lock and queries take the read lock. Every query returns a newly built list, so callers do not
 * hold references into the guarded sets. ChangeInstance moves a whole socket set to another key.
 */
using TaskRecorder.WebMessagingHost.Extensions;

namespace TaskRecorder.WebMessagingHost.Route;

/// <summary>
/// Maps instance IDs to the sockets, and their tab IDs, bound to them. One socket may be bound to
/// several instances. Access goes through _lock.
/// </summary>
public class Router : IRouter
{
    private readonly ReaderWriterLockSlim _lock = new();
    /// <summary>
    /// SocketInfo does not override equality, so the set compares entries by reference. Calling
    /// AddSocket twice for one socket id stores two entries, and GetSocketIds can then return that
    /// id twice.
    /// </summary>
    private readonly Dictionary<string, HashSet<SocketInfo>> _routes = [];
    /// <summary>
    /// An existing instance keeps its sockets, so calling this again has no effect.
    /// </summary>
    public void CreateInstance(string instanceId)
    {
        using var w = _lock.GetWriteLock();
        if (_routes.ContainsKey(instanceId)) return;
        _routes.Add(instanceId, []);
    }

    public void DeleteInstance(string instanceId)
    {
        using var w = _lock.GetWriteLock();
        _routes.Remove(instanceId);
    }

    public void AddSocket(string instanceId, string socketId)
    {
        // CreateInstance takes and releases the write lock on its own before this method takes it.
        // The lock is created without recursion support, so calling it while already holding the
        // write lock would throw LockRecursionException.
        CreateInstance(instanceId);
        using var w = _lock.GetWriteLock();
        var socket = new SocketInfo { SocketId = socketId, TabIds = [] };
        _routes[instanceId].Add(socket);
    }

    /// <summary>
    /// Does nothing when the instance or socket is unknown, so AddSocket has to run first. If the
    /// socket has duplicate entries, only the first match gets the tab.
    /// </summary>
    public void AddTab(string instanceId, string socketId, string tabId)
    {
        using var w = _lock.GetWriteLock();
        if (!_routes.TryGetValue(instanceId, out var socketInfos)) return;
        var socketInfo = socketInfos.FirstOrDefault(x => x.SocketId == socketId);
        if (socketInfo == null) return;
        socketInfo.TabIds.Add(tabId);
    }

    public void RemoveSocket(string instanceId, string socketId)
    {
        using var w = _lock.GetWriteLock();
        if (!_routes.TryGetValue(instanceId, out var socketInfos)) return;
        if (!_routes.TryGetValue(instanceId, out var toRemove)) return;
        // ToList collects the matches first, because removing from a HashSet while enumerating it
        // throws. Every entry with this socket id is removed from this one instance.
        foreach (var socketInfo in toRemove.Where(socketInfo => socketInfo.SocketId == socketId).ToList())
        {
            socketInfos.Remove(socketInfo);
        }
    }

    public void RemoveSocket(string socketId)
    {
        // The upgradeable read lock lets the loop scan all instances and then enter the write lock
        // for each removal. Removing from an inner set does not modify the dictionary being
        // enumerated. Only the first matching entry per instance is removed.
        using var u = _lock.GetUpgradeableReadLock();
        foreach (var kvp in _routes)
        {
            var socketInfo = kvp.Value.FirstOrDefault(x => x.SocketId == socketId);
            if (socketInfo is not null)
            {
                using var w = _lock.GetWriteLock();
                _routes[kvp.Key].Remove(socketInfo);
            }
        }
    }

    public ICollection<string> GetSocketIds(string instanceId)
    {
        using var r = _lock.GetReadLock();
        // An unknown instance yields an empty list, never null.
        if (!_routes.TryGetValue(instanceId, out var value))
            return [];
        return value.Select(x => x.SocketId).ToList();
    }

    /// <summary>
    /// Returns the first instance in dictionary enumeration order; GetInstanceIdsFromSocket returns
    /// every instance that holds the socket.
    /// </summary>
    public string? GetInstanceIdFromSocket(string socketId)
    {
        using var r = _lock.GetReadLock();
        foreach (var (instance, socketInfos) in _routes)
        {
            if (socketInfos.Any(x => x.SocketId == socketId))
                return instance;
        }
        return null;
    }

    public string? GetInstanceIdFromTab(string tabId)
    {
        using var r = _lock.GetReadLock();
        foreach (var (instance, socketInfos) in _routes)
        {
            if (socketInfos.Any(x => x.TabIds.Contains(tabId)))
                return instance;
        }
        return null;
    }

    public ICollection<string> GetInstanceIdsFromSocket(string socketId)
    {
        using var r = _lock.GetReadLock();
        var results = new List<string>();
        foreach (var (instance, socketInfos) in _routes)
        {
            if (socketInfos.Any(x => x.SocketId == socketId))
            {
                results.Add(instance);
            }
        }
        return results;
    }

    /// <summary>
    /// A socket routed to two instances appears twice in the result.
    /// </summary>
    public ICollection<string> GetAllSocketIds()
    {
        using var r = _lock.GetReadLock();
        var results = new List<string>();
        foreach (var (_, socketInfos) in _routes)
        {
            results.AddRange(socketInfos.Select(x => x.SocketId));
        }
        return results;
    }

    public ICollection<string> GetInstanceIds()
    {
        using var r = _lock.GetReadLock();
        return _routes.Keys.ToList();
    }

    /// <summary>
    /// oldInstance must exist, or the indexer throws KeyNotFoundException. Any set already stored
    /// under newInstance is overwritten by the moved set.
    /// </summary>
    public void ChangeInstance(string oldInstance, string newInstance)
    {
        using var w = _lock.GetWriteLock();
        var socketIds = _routes[oldInstance];
        _routes[newInstance] = socketIds;
        _routes.Remove(oldInstance);
    }

}

public class SocketInfo
{
    public required string SocketId { get; init; }
    /// <summary>
    /// AddSocket always sets this to an empty set, and AddTab appends to it.
    /// </summary>
    public HashSet<string> TabIds { get; init; }
}
