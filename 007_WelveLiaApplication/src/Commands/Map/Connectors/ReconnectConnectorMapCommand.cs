using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for reconnecting a connector to new source/target nodes
/// Updates connection endpoints, anchors, and waypoints
/// </summary>
public sealed record ReconnectConnectorMapCommand(
    Guid ConnectorId,
    Guid FromNodeId,
    Guid ToNodeId,
    ConnectorAnchor SourceAnchor,
    ConnectorAnchor TargetAnchor,
    List<ConnectorWaypoint> Waypoints) : BaseMapCommand;
