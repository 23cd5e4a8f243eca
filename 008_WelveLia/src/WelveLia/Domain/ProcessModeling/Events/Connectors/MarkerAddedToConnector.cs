/*
 * Records a marker added to a connector, identified by the connector id and the marker type.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("MarkerAddedToConnector")]
public record MarkerAddedToConnector(Guid ConnectorId, ConnectorMarkerType Marker) : DomainEvent, ISubElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;

    /// <summary>
    /// The marker's enum value is boxed to serve as the sub-element key.
    /// </summary>
    object ISubElementEvent.SubElementKey => Marker;
}
