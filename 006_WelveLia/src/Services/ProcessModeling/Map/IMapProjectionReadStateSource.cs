using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Reads draft-read derived state for one or more (mapId, branchId) pairs straight
/// from the aggregate row, bypassing the parent-delta walk. Returns only ready rows
/// (both LastEffectiveComputedVersion and LastDisplayComputedVersion equal to the
/// aggregate's current version); missing or not-ready rows are absent from the
/// result and the caller falls back to the full Apply path.
/// </summary>
public interface IMapProjectionReadStateSource
{
    /// <summary>
    /// Each key is a (MapId, BranchId) pair. A pair passed twice yields one entry, and an empty
    /// result means every key takes the full Apply path.
    /// </summary>
    Task<IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>> LoadReadyAsync(
        IReadOnlyCollection<(Guid MapId, Guid BranchId)> keys,
        CancellationToken ct = default);
}
