/*
 * Event record carrying the new NodeStyle for a node, reporting NodeId as its element id.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

[DomainEventType("NodeStyleUpdated")]
public record NodeStyleUpdated(
    Guid NodeId,
    NodeStyle NewStyle) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
}
