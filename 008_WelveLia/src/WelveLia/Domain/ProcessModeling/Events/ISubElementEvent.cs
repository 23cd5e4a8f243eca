namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Marker interface for events that target a specific sub-element within an aggregate.
/// Extends IElementEvent to maintain ElementId while adding a secondary identifier (SubElementKey).
/// Used for property-level events where the element has multiple instances.
/// e.g. NodeProperty_Added uses PropertyId to identify a specific property on a node.
/// </summary>
public interface ISubElementEvent : IElementEvent
{
    /// <summary>
    /// Identifier for the sub-element (e.g. PropertyId).
    /// Included in error wrapping to pinpoint which sub-element caused failure.
    /// </summary>
    object SubElementKey { get; }
}
