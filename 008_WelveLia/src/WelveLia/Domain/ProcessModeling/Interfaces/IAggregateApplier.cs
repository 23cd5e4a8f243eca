using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Internal interface for aggregates that support reapplying events.
/// Used by AggregateRepository to reconstruct aggregates from events.
/// Not intended for public use.
/// </summary>
public interface IAggregateApplier
{
    /// <summary>
    /// Replays one event. Events implementing IElementEvent get element-aware error wrapping here.
    /// </summary>
    void ApplyEvent(DomainEvent domainEvent);
}
