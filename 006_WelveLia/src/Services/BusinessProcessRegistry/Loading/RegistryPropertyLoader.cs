using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Loading;

// A map's values are those stored on the node that nests it in its parent map (current branch
// of the tree half); the elements of the maps themselves are keyed by their own node id.
public sealed class RegistryPropertyLoader(
    PSDatabaseContext db,
    IBranchResolverService branchResolver,
    IAggregateRepository<MapAggregate> mapRepository) : IRegistryPropertyLoader
{
    public async Task<RegistryPropertyValues> LoadAsync(HashSet<Guid> mapIds, TreeType treeType,
        IReadOnlyList<PropertyTemplateInfo> templates, CancellationToken ct = default)
    {
        var paths = treeType == TreeType.Product
            ? await db.ProductHierarchies.AsNoTracking().Where(h => mapIds.Contains(h.MapId)).Select(h => new { h.MapId, h.Path }).ToListAsync(ct)
            : await db.AnalyticHierarchies.AsNoTracking().Where(h => mapIds.Contains(h.MapId)).Select(h => new { h.MapId, h.Path }).ToListAsync(ct);
        var parentByMap = paths
            .Select(p => (p.MapId, Parent: p.Path.GetParentLabel()))
            .Where(p => p.Parent != null)
            .ToDictionary(p => p.MapId, p => p.Parent!.Value);

        var branches = await branchResolver.ResolveCurrentBranchesByTreeTypeAsync(
            mapIds.Concat(parentByMap.Values).ToHashSet(), treeType, ct);
        var templateIds = templates.Select(t => t.PropertyTemplateId).ToHashSet();
        var values = new Dictionary<Guid, List<PropertyStateBase>>();
        var nodeMeta = new Dictionary<Guid, RegistryNodeMeta>();
        var maps = new Dictionary<(Guid MapId, Guid BranchId), MapReadState>();

        foreach (var (mapId, branchId) in branches)
        {
            var map = await mapRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);
            if (map is null) continue;
            maps[(mapId, branchId)] = MapReadState.FromAggregate(map);

            foreach (var node in map.Nodes)
            {
                // A node nesting a registry map in its parent is keyed by that map; elements of the maps by themselves.
                Guid? key = node.NestedMapId is Guid child && parentByMap.GetValueOrDefault(child) == mapId
                    ? child
                    : mapIds.Contains(mapId) ? node.NodeId : null;
                if (key is not Guid id) continue;

                nodeMeta[id] = new RegistryNodeMeta(node.NodeId, mapId, branchId, node.Type);
                var stored = (node.Properties ?? []).Where(p => templateIds.Contains(p.PropertyTemplateId)).ToList<PropertyStateBase>();
                if (stored.Count > 0) values[id] = stored;
            }
        }

        return new RegistryPropertyValues(values, nodeMeta) { Maps = maps };
    }
}
