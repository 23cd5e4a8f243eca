using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Event Store interface for event sourcing (new version with branchId in streamId)
/// </summary>
public interface IEventStore
{
    /// <summary>
    /// Loads aggregate events from a specific branch Stream (aggregateId:branchId)
    /// </summary>
    /// <param name="aggregateId">Aggregate ID</param>
    /// <param name="branchId">Branch ID</param>
    /// <param name="maxVersion">Maximum version to load (inclusive). Used for loading specific historical versions.
    /// For example, to load version 21, pass maxVersion = 21.
    /// Default is long.MaxValue (load all events).</param>
    Task<IReadOnlyCollection<DomainEvent>> LoadEventsAsync(Guid aggregateId, Guid branchId, long maxVersion = long.MaxValue, CancellationToken ct = default);
    /// <summary>
    /// Adds a fromVersion lower bound to the maxVersion limit of LoadEventsAsync. A caller can then
    /// read a slice of one aggregateId:branchId stream instead of its whole history. The defaults
    /// read everything from 0.
    /// </summary>
    Task<IReadOnlyCollection<DomainEvent>> LoadSpecificStreamEventsAsync(Guid aggregateId, Guid branchId, long fromVersion = 0, long maxVersion = long.MaxValue, CancellationToken ct = default);

    /// <summary>
    /// Appends events to branch Stream with optimistic locking
    /// </summary>
    Task<IReadOnlyCollection<DomainEvent>> AppendEventsAsync(Guid aggregateId, Guid branchId, IEnumerable<DomainEvent> events, Guid operationId, long expectedVersion, CancellationToken ct = default);

    /// <summary>
    /// Gets the maximum event_version for an aggregate in a specific branch Stream
    /// </summary>
    Task<long> GetLastVersionAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Gets the version of a specific branch stream (aggregateId:branchId).
    /// Returns 0 if the stream is empty or doesn't exist.
    /// </summary>
    Task<long> GetStreamVersionAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default);
}
