/*
 * Records a connector property's removal, carrying only the connector id as element and the
 * property id as sub-element.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("PropertyRemovedFromConnector")]
public record PropertyRemovedFromConnector(Guid ConnectorId, Guid PropertyId) : DomainEvent, ISubElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;

    object ISubElementEvent.SubElementKey => PropertyId;
}
