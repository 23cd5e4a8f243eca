/*
 * Event record carrying a node's new label text, reporting NodeId as its element id.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

[DomainEventType("NodeLabelUpdated")]
public record NodeLabelUpdated(
    Guid NodeId,
    string NewLabel) : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
}
