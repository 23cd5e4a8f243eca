using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// The four overloads do the same work and differ only in how scope is given: one map and branch, a
/// precomputed node-type set, a set of maps, or per-tree batches. None returns a value, so every
/// result lands on the NodePropertyState objects passed in. A caller reading DynamicUsedBy must
/// therefore read it from the same instances after the await. Pick the batch forms when several
/// maps are involved, to keep to one gateway call.
/// </summary>
public interface IDynamicPropertyActualizer
{
    /// <summary>
    /// Populates <see cref="NodePropertyState.DynamicUsedBy"/> for every node property whose template has
    /// <see cref="PropTemplate.DynamicSource"/> set. Idempotent — properties without a dynamic source are skipped.
    /// </summary>
    Task ActualizeAsync(
        List<NodePropertyState> properties,
        Guid mapId,
        Guid branchId,
        CancellationToken ct = default);

    /// <summary>
    /// Uses a pre-resolved set of node type keys to detect matching dynamic templates,
    /// avoiding a per-property lookup against the map's nodes. Idempotent.
    /// </summary>
    Task ActualizeAsync(
        List<NodePropertyState> properties,
        IReadOnlyCollection<string> nodeTypes,
        CancellationToken ct = default);

    /// <summary>
    /// Batch variant that populates the used-count of each requested property across the given maps.
    /// Single gateway call regardless of how many properties or maps are involved.
    /// </summary>
    Task ActualizeBatchAsync(
        List<NodePropertyState> properties,
        HashSet<Guid> mapIds,
        CancellationToken ct = default);

    /// <summary>
    /// Multi-tree variant: each batch carries its own node-count node types so
    /// Main / SharedService / Product can each declare their own source of
    /// truth for the same <c>PropName</c> through the annotations. Properties
    /// not claimed by any batch fall back to the <c>Main</c>-only set so
    /// pre-multi-tree callers keep their old behavior.
    /// </summary>
    Task ActualizeBatchAsync(
        IReadOnlyCollection<DynamicPropertyBatch> batches,
        CancellationToken ct = default);
}
