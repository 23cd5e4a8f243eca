/*
 * Resolves branch ids for maps, either unscoped or scoped to one tree type. Single lookups return
 * a nullable Guid, and the set forms take a HashSet and return map-to-branch dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

public interface IBranchResolverService
{
    Task<Guid?> ResolveBranchAsync(Guid mapId, CancellationToken ct);

    Task<Guid?> ResolveBranchByTreeTypeAsync(Guid mapId, TreeType treeType, CancellationToken ct);

    Task<Dictionary<Guid, Guid>> ResolveCurrentBranchesAsync(HashSet<Guid> mapIds, CancellationToken ct);

    Task<Dictionary<Guid, Guid>> ResolveCurrentBranchesByTreeTypeAsync(HashSet<Guid> mapIds, TreeType treeType, CancellationToken ct);
}
