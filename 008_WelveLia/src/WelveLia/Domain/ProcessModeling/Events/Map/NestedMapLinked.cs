/*
 * Domain event linking a node to a child map, so that node points to a nested map.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Map;

[DomainEventType("NestedMapLinked")]
public sealed record NestedMapLinked : DomainEvent, IElementEvent
{
    /// <summary>
    /// Reports NodeId as the element id for handling keyed by element.
    /// </summary>
    Guid IElementEvent.ElementId => NodeId;

    [JsonConstructor]
    internal NestedMapLinked(Guid nodeId, Guid childMapId)
    {
        NodeId = nodeId;
        ChildMapId = childMapId;
    }

    public Guid NodeId { get; init; }
    public Guid ChildMapId { get; init; }
}
