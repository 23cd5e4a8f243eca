/*
 * Holds the live recorder state for each SignalR connection, keyed by connection id.
 */
using System.Collections.Concurrent;

namespace WelveLia.Hubs;

public class TaskRecordersResolver
{
    public ConcurrentDictionary<string, ConnectedRecorderModel> ConnectedRecorders = new ConcurrentDictionary<string, ConnectedRecorderModel>();

}
