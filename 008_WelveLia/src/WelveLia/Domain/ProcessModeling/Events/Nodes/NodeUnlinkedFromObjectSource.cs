using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Emitted when a node is unlinked from its data set row.
/// </summary>
[DomainEventType("NodeUnlinkedFromObjectSource")]
public record NodeUnlinkedFromObjectSource(
    Guid NodeId) : DomainEvent, IElementEvent
{
    /// <summary>
    /// Only the node is named; the previous data set row is not carried.
    /// </summary>
    Guid IElementEvent.ElementId => NodeId;
}
