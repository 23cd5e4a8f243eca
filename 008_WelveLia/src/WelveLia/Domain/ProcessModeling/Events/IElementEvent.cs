namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Marker interface for events that target a specific element within an aggregate.
/// Enables automatic error wrapping in the aggregate's ApplyEvent method.
/// Used for node-level events (NodeMovedEvent, NodeDeletedEvent, etc.)
/// </summary>
public interface IElementEvent
{
    /// <summary>
    /// The id of the targeted element, carried into the aggregate's error wrapping.
    /// </summary>
    Guid ElementId { get; }
}
