using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Callouts;

/// <summary>
/// Indicates that Callout was removed from map
/// </summary>
/// <param name="CalloutId">Callout ID</param>
[DomainEventType("CalloutRemovedFromMap")]
public sealed record CalloutRemovedFromMap(Guid CalloutId) : DomainEvent, IElementDeletedEvent
{
    #region IElementEvent implementation

    /// <inheritdoc cref="IElementEvent.ElementId"/>
    Guid IElementEvent.ElementId => CalloutId;

    #endregion IElementEvent implementation
}
