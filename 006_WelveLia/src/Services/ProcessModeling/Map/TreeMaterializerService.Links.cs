using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

namespace WelveLia.Services.ProcessModeling.Map;

// Members the other pieces call that no piece holds.
public partial class TreeMaterializerService
{
    private sealed record AllocationParentPathInfo(Guid MapId, LTree TreePath, byte Level);

    // The analytic tree takes the children resolved along each active map's branch; every active map is a root candidate.
    private Task<(Dictionary<Guid, List<Guid>> ChainByMap, List<Guid> ActiveMapIds)> BuildInheritedAnalyticChildrenByParentAsync(CancellationToken ct)
        => ResolveChainsAsync(ct);

    private static Type[] DistinctPathEntityTypesForAllocationResync() => [typeof(AnalyticHierarchy), typeof(ProductHierarchy)];

    // A linked child tells the allocation side that the parent got children; a map alone, that its place moved.
    private Task SyncLinkIntoAllocationStorageAsync(Guid mapId, Guid? childMapId, MapMetadata meta, CancellationToken ct)
        => _allocationSync is null ? Task.CompletedTask
            : childMapId is null ? _allocationSync.SyncOnMapSubtreeMoveAsync(mapId, ct)
            : _allocationSync.SyncOnChildrenAttachedAsync(mapId, ct);

    // Puts the child's analytic subtree under the parent's analytic row.
    private Task SyncLinkIntoAnalyticStorageAsync(Guid parentMapId, Guid childMapId, LTree parentPath, byte parentLevel, CancellationToken ct)
        => MoveSubtreeAsync<AnalyticHierarchy>(childMapId, parentMapId, ct);
}
