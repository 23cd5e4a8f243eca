/*
 * Records that a node's link to a nested map was removed. ChildMapId is nullable and defaults to
 * null when it is not given. The node's id, not the map's, is reported as ElementId.
 */
using WelveLia.Domain.Common.Attributes;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Events.Map;

[DomainEventType("NestedMapUnlinked")]
public sealed record NestedMapUnlinked : DomainEvent, IElementEvent
{
    [JsonConstructor]
    internal NestedMapUnlinked(Guid nodeId, Guid? childMapId = null)
    {
        NodeId = nodeId;
        ChildMapId = childMapId;
    }

    public Guid NodeId { get; init; }
    public Guid? ChildMapId { get; init; }

    Guid IElementEvent.ElementId => NodeId;
}
