/*
 * Records that a connector was removed, and carries only its id. As an IElementDeletedEvent, it
 * exposes that id as ElementId to code that handles deleted elements.
 */
using WelveLia.Domain.Common.Attributes;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorRemovedFromMap")]
public sealed record ConnectorRemovedFromMap : DomainEvent, IElementDeletedEvent
{
    [JsonConstructor]
    internal ConnectorRemovedFromMap(Guid connectorId)
    {
        ConnectorId = connectorId;
    }

    public Guid ConnectorId { get; init; }

    Guid IElementEvent.ElementId => ConnectorId;
}
