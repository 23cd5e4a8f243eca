using System.Collections.Concurrent;
using WelveLia.ProcessMonitoring.Models;

namespace WelveLia.Hubs;

public class TaskRecordersResolver
{
    public ConcurrentDictionary<string, ConnectedRecorderModel> ConnectedRecorders = new ConcurrentDictionary<string, ConnectedRecorderModel>();

}
