/*
 * Records a property added to a connector from a template, along with its initial value.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("PropertyAddedToConnector")]
public record PropertyAddedToConnector(Guid ConnectorId, Guid PropertyId, int PropertyTemplateId, string Value)
    : DomainEvent, ISubElementEvent
{
    Guid IElementEvent.ElementId => ConnectorId;

    /// <summary>
    /// The key is the property's own id, not PropertyTemplateId.
    /// </summary>
    object ISubElementEvent.SubElementKey => PropertyId;
}
