/*
 * Records a new value for a connector property, keyed by the same PropertyId that
 * PropertyAddedToConnector uses.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("PropertyValueUpdatedOnConnector")]
public record PropertyValueUpdatedOnConnector(Guid ConnectorId, Guid PropertyId, string NewValue)
    : DomainEvent, ISubElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;

    object ISubElementEvent.SubElementKey => PropertyId;
}
