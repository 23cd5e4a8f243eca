/*
 * Sealed event record giving a node's new width and height, reporting NodeId as its element id.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

[DomainEventType("NodeSizeUpdated")]
public sealed record NodeSizeUpdated(
    Guid NodeId,
    double NewWidth,
    double NewHeight) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
}
