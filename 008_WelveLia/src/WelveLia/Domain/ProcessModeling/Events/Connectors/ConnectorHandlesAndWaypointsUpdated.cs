/*
 * Records a new layout for an existing connector. The full waypoint list and both end anchors are
 * carried together in one event, and the connector id serves as ElementId.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Aggregates;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorHandlesAndWaypointsUpdated")]
public sealed record ConnectorHandlesAndWaypointsUpdated : DomainEvent, IElementEvent
{
    /// <summary>
    /// Marked for System.Text.Json so that stored events can be rebuilt through this internal
    /// constructor, matching parameters to properties by name.
    /// </summary>
    [JsonConstructor]
    internal ConnectorHandlesAndWaypointsUpdated(
        Guid connectorId,
        List<ConnectorWaypoint> waypoints,
        ConnectorAnchor sourceAnchor,
        ConnectorAnchor targetAnchor)
    {
        ConnectorId = connectorId;
        Waypoints = waypoints;
        SourceAnchor = sourceAnchor;
        TargetAnchor = targetAnchor;
    }

    public Guid ConnectorId { get; init; }
    public List<ConnectorWaypoint> Waypoints { get; init; }
    public ConnectorAnchor SourceAnchor { get; init; }
    public ConnectorAnchor TargetAnchor { get; init; }

    Guid IElementEvent.ElementId => ConnectorId;
}
