using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Callouts;

/// <summary>
/// Indicates that size of callout was updated on map
/// </summary>
/// <param name="NewWidth">New width</param>
/// <param name="NewHeight">New height</param>
[DomainEventType("CalloutSizeUpdatedOnMap")]
public sealed record CalloutSizeUpdatedOnMap(Guid CalloutId, double NewWidth, double NewHeight) : DomainEvent, IElementEvent
{
    #region IElementEvent implementation

    /// <inheritdoc cref="IElementEvent.ElementId"/>
    Guid IElementEvent.ElementId => CalloutId;

    #endregion IElementEvent implementation
}
