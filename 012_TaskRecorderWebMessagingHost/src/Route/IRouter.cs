/*
 * Declares routing between instance, socket and tab ids. Instances can be created, deleted or
 * renamed, and sockets and tabs can be attached to an instance. Lookups run in both directions.
 */
using System.Collections.Concurrent;

namespace TaskRecorder.WebMessagingHost.Route;

public interface IRouter
{
    public void AddTab(string instanceId, string socketId, string tabId);
    public void AddSocket(string instanceId, string socketId);
    public void CreateInstance(string instanceId);
    public void DeleteInstance(string instanceId);
    public string GetInstanceIdFromSocket(string socketId);
    /// <summary>
    /// Returns a collection, so one socket may resolve to several instance ids; the single-value
    /// overload above yields just one.
    /// </summary>
    public ICollection<string> GetInstanceIdsFromSocket(string socketId);
    public string GetInstanceIdFromTab(string tabId);
    public ICollection<string> GetSocketIds(string instanceId);
    public ICollection<string> GetAllSocketIds();
    public ICollection<string> GetInstanceIds();
    public void RemoveSocket(string instanceId, string socketId);
    public void RemoveSocket(string socketId);
    public void ChangeInstance(string oldInstanceId, string newInstanceId);
}
