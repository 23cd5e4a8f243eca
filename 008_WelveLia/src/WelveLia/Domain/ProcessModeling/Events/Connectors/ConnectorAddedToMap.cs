/*
 * Records that a connector was created between two nodes, with its id, endpoints, connection type,
 * the anchor at each end and an optional label. As an IElementCreatedEvent, it exposes the
 * connector id as ElementId to code that handles element events.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Events.Connectors;

[DomainEventType("ConnectorAddedToMap")]
public sealed record ConnectorAddedToMap : DomainEvent, IElementCreatedEvent
{
    /// <summary>
    /// System.Text.Json binds each parameter to the property of the same name, ignoring case, so
    /// renaming only one side breaks deserialization. A missing label falls back to null.
    /// </summary>
    [JsonConstructor]
    internal ConnectorAddedToMap(
        Guid connectorId,
        Guid fromNodeId,
        Guid toNodeId,
        ConnectionType type,
        ConnectorAnchor sourceAnchor,
        ConnectorAnchor targetAnchor,
        string? label = null)
    {
        ConnectorId = connectorId;
        FromNodeId = fromNodeId;
        ToNodeId = toNodeId;
        Type = type;
        SourceAnchor = sourceAnchor;
        TargetAnchor = targetAnchor;
        Label = label;
    }

    public Guid ConnectorId { get; init; }
    public Guid FromNodeId { get; init; }
    public Guid ToNodeId { get; init; }
    public ConnectionType Type { get; init; }
    public ConnectorAnchor SourceAnchor { get; init; }
    public ConnectorAnchor TargetAnchor { get; init; }
    public string? Label { get; init; }

    Guid IElementEvent.ElementId => ConnectorId;
}
