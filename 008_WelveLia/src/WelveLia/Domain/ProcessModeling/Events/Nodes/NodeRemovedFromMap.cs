/*
 * Event record for a node removed from the map, marked both as a deletion event and as an element
 * event.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

[DomainEventType("NodeRemovedFromMap")]
public sealed record NodeRemovedFromMap : DomainEvent, IElementDeletedEvent, IElementEvent
{
    public NodeRemovedFromMap()
    {
    }

    /// <summary>
    /// Internal, so code outside this assembly sets NodeId through an object initializer instead.
    /// </summary>
    [JsonConstructor]
    internal NodeRemovedFromMap(Guid nodeId)
    {
        this.NodeId = nodeId;
    }

    public Guid NodeId { get; init; }

    Guid IElementEvent.ElementId => NodeId;
}
