/*
 * Records a connector's new style as a domain event, exposing ConnectorId as its element id
 * through IElementEvent.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorStyleUpdated")]
public record ConnectorStyleUpdated(Guid ConnectorId, ConnectorStyle NewStyle) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;
}
