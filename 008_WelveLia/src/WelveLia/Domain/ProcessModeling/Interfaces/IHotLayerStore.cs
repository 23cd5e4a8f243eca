using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Hot-layer event storage: append-only table <c>mdm.EventStoreHot</c> that holds a single
/// user's uncommitted events.
///
/// Append path:
/// 1. Resolver picks the stream id (existing pointer or new UUID).
/// 2. Owned-by-other check → throws <see cref="HotLayerLockedException"/>.
/// 3. INSERT into EventStoreHot.
/// 4. Cheap UPSERT on the dirty pointer ((aggregateId, branchId)).
///
/// Concurrency: last-write-wins per stream — no optimistic locking against other events.
/// </summary>
public interface IHotLayerStore
{
    /// <summary>
    /// Appends a single event to the user's hot stream. Creates the pointer on first append.
    /// Throws <see cref="HotLayerLockedException"/> if the dirty pointer for
    /// (aggregateId, branchId) is owned by another user.
    /// </summary>
    Task<HotLayerAppendResult> AppendAsync(Guid aggregateId, Guid branchId, DomainEvent @event, CancellationToken ct = default);

    /// <summary>
    /// Appends a batch of events to the user's hot stream, all sharing one resolved stream id.
    /// </summary>
    Task<HotLayerAppendResult> AppendBatchAsync(Guid aggregateId, Guid branchId, IEnumerable<DomainEvent> events, CancellationToken ct = default);

    /// <summary>
    /// Returns all hot-layer events for (aggregateId, branchId) in chronological order,
    /// optionally filtered to events seen after the given marker position. Returns empty
    /// list when no pointer exists.
    /// </summary>
    Task<IReadOnlyList<HotLayerEvent>> LoadEventsAsync(Guid aggregateId, Guid branchId, string? fromPosition = null, CancellationToken ct = default);

    /// <summary>
    /// Returns the count of hot-layer events for (aggregateId, branchId). 0 when no pointer.
    /// </summary>
    Task<long> GetEventCountAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Removes hot-layer events for the aggregate's branch (all, or up to a since-marker) and
    /// recomputes the pointer's last_position. Deletes the pointer entirely when none remain.
    /// Called by <c>ProcessingTrailListener</c> after a successful trail append.
    /// </summary>
    Task ClearAsync(Guid aggregateId, Guid branchId, string? upToPosition = null, CancellationToken ct = default);

    /// <summary>
    /// Returns true if a pointer exists for (aggregateId, branchId) AND it has at least one row in
    /// EventStoreHot. UI uses this to colour the tree marker as locally dirty or stale-locked.
    /// </summary>
    Task<bool> HasEventsAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Returns the subset of the supplied branches that have a pointer with rows in EventStoreHot.
    /// One round-trip for the whole tree, called by every autotrail snapshot query.
    /// </summary>
    Task<IReadOnlySet<(Guid aggregateId, Guid branchId)>> GetPendingAggregatesAsync(
        IReadOnlyCollection<(Guid aggregateId, Guid branchId)> keys, CancellationToken ct = default);

    /// <summary>
    /// Returns every (aggregateId, branchId) pair that currently has a pointer with rows in
    /// EventStoreHot. Used by the global autotrail snapshot endpoint to find branch heads the
    /// UI does not otherwise know about (small-model state hasn't been refreshed since save,
    /// branch was just created, etc.).
    /// </summary>
    Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> GetActiveAggregatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns true when the underlying hot-layer storage is reachable and operational.
    /// Used by the UI to gate the autotrail toggle so the user cannot save with autotrail
    /// enabled while the hot layer is down — that scenario would cause commands to fall back
    /// to cold-only writes and leave silent unsynced drift between client and server state
    /// (the listener would then publish a cold-side hash that doesn't include those mutations,
    /// triggering divergence on the client when it later applies the listener's snapshots).
    /// </summary>
    Task<bool> IsHealthyAsync(CancellationToken ct = default);
}
