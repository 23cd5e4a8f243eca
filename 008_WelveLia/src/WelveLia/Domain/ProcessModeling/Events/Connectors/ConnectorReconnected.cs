/*
 * Records a connector being reconnected. It carries the from and to node ids, both anchors and the
 * full waypoint list, so one event holds the connector's whole route. ElementId returns the
 * connector id.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Aggregates;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorReconnected")]
public sealed record ConnectorReconnected : DomainEvent, IElementEvent
{
    /// <summary>
    /// System.Text.Json uses this internal constructor to deserialize. Each parameter must keep its
    /// property's name, ignoring case.
    /// </summary>
    [JsonConstructor]
    internal ConnectorReconnected(
        Guid connectorId,
        Guid fromNodeId,
        Guid toNodeId,
        ConnectorAnchor sourceAnchor,
        ConnectorAnchor targetAnchor,
        List<ConnectorWaypoint> waypoints)
    {
        ConnectorId = connectorId;
        FromNodeId = fromNodeId;
        ToNodeId = toNodeId;
        SourceAnchor = sourceAnchor;
        TargetAnchor = targetAnchor;
        Waypoints = waypoints;
    }

    public Guid ConnectorId { get; init; }
    public Guid FromNodeId { get; init; }
    public Guid ToNodeId { get; init; }
    public ConnectorAnchor SourceAnchor { get; init; }
    public ConnectorAnchor TargetAnchor { get; init; }
    public List<ConnectorWaypoint> Waypoints { get; init; }

    Guid IElementEvent.ElementId => ConnectorId;
}
