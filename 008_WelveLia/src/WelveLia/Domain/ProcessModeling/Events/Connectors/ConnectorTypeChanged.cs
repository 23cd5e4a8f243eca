/*
 * Records a connector's new connection type as a domain event, exposing ConnectorId as its element
 * id through IElementEvent.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorTypeChanged")]
public record ConnectorTypeChanged(Guid ConnectorId, ConnectionType NewConnectorType) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;
}
