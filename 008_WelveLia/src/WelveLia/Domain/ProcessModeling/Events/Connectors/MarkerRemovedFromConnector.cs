/*
 * Records a marker removed from a connector, identified by the connector id and the marker type.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("MarkerRemovedFromConnector")]
public record MarkerRemovedFromConnector(Guid ConnectorId, ConnectorMarkerType Marker) : DomainEvent, ISubElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;

    /// <summary>
    /// The same boxed enum key as MarkerAddedToConnector, so the two events refer to the same
    /// marker.
    /// </summary>
    object ISubElementEvent.SubElementKey => Marker;
}
