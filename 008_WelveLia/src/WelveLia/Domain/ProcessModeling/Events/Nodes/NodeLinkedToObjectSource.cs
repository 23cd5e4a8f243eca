using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Emitted when a node is linked to a row of a data set.
/// </summary>
[DomainEventType("NodeLinkedToObjectSource")]
public record NodeLinkedToObjectSource(
    Guid NodeId,
    Guid DataSetId,
    string RowKey) : DomainEvent, IElementEvent
{
    /// <summary>
    /// Explicit implementation returns NodeId and adds no public property to the record.
    /// </summary>
    Guid IElementEvent.ElementId => NodeId;
}
