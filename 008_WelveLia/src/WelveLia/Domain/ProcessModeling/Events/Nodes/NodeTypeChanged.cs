/*
 * Event record holding a node's new type as a string, keyed by NodeId.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

[DomainEventType("NodeTypeChanged")]
public record NodeTypeChanged(
    Guid NodeId,
    string NewNodeType) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
}
