using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Models;

/// <summary>The connection kinds a node may start and receive; null puts no limit.</summary>
public class NodeConnectionRule
{
    public Dictionary<int, ConnectionTypeRule>? AllowedOutgoingConnections { get; set; }
    public List<ConnectionTypeRule>? AllowedSourceTypes { get; set; }
    public List<ConnectionTypeRule>? AllowedTargetTypes { get; set; }
    public List<string>? RequiredTargetNodeList { get; set; }
}

public class ConnectionTypeRule
{
    public ConnectionType Type { get; set; }
    public int? MaxOuterCount { get; set; }
}
