using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Base interface for aggregates with event sourcing
/// </summary>
public interface IAggregateRoot
{
    /// <summary>
    /// Aggregate ID
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Current aggregate version
    /// </summary>
    long Version { get; }

    /// <summary>
    /// Returns uncommitted events
    /// </summary>
    IReadOnlyCollection<DomainEvent> GetUncommittedEvents();

    /// <summary>
    /// Marks events as committed
    /// </summary>
    void MarkEventsAsCommitted();
}
