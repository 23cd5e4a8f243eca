using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Callouts;

/// <summary>
/// Indicates that Callout was moved on map
/// </summary>
/// <param name="NewX">New X coordinate</param>
/// <param name="NewY">New Y coordinate</param>
[DomainEventType("CalloutMovedOnMap")]
public sealed record CalloutMovedOnMap(Guid CalloutId, double NewX, double NewY, Guid? NewGroupId) : DomainEvent, IElementEvent
{
    #region IElementEvent implementation

    /// <inheritdoc cref="IElementEvent.ElementId"/>
    Guid IElementEvent.ElementId => CalloutId;

    #endregion IElementEvent implementation
}
