using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Aggregate repository with event sourcing
/// </summary>
public interface IAggregateRepository<T> where T : class, IAggregateRoot
{
    /// <summary>
    /// Loads an aggregate from events in a specific branch
    /// </summary>
    /// <param name="aggregateId">Aggregate ID</param>
    /// <param name="branchId">Branch ID</param>
    /// <param name="maxVersion">Maximum version to load (inclusive). Used for loading specific historical versions.
    /// For example, to load version 21, pass maxVersion = 21.
    /// Default is long.MaxValue (load all events).</param>
    Task<T> LoadAsync(Guid aggregateId, Guid branchId, long maxVersion = long.MaxValue, CancellationToken ct = default);

    /// <summary>
    /// Saves aggregate events using MasterTable triggers for stream management
    /// </summary>
    /// <param name="aggregate">Aggregate for saving</param>
    /// <param name="operationId">Unique operation identifier for tracking and tracing</param>
    /// <param name="ct">Cancellation token</param>
    Task SaveAsync(T aggregate, Guid operationId, CancellationToken ct = default);

    /// <summary>
    /// Saves aggregate events to the hot layer (per-event append) with pointer bookkeeping.
    /// Used by the autotrail save action to surface branch heads in the editor without
    /// advancing the durable cold stream.
    /// </summary>
    /// <param name="aggregate">Aggregate whose uncommitted events should be appended to hot.</param>
    /// <param name="operationId">Operation id propagated into hot-layer rows + pointer.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result with the resolved pointer stream id and whether it was newly created.</returns>
    Task<HotLayerSaveResult> SaveToHotLayerAsync(T aggregate, Guid operationId, CancellationToken ct = default);

    /// <summary>
    /// Streams are keyed by aggregate and branch (aggregateId:branchId). Saving therefore needs
    /// this branch id as well as the aggregate's Id.
    /// </summary>
    Guid GetBranchId(T aggregate);
}
