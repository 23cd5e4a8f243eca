/*
 * Records a new label for a connector. NewLabel may be null, and the connector id is the element
 * id.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorLabelUpdated")]
public record ConnectorLabelUpdated(Guid ConnectorId, string? NewLabel) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;
}
