/*
 * Builds, for each active map that has outgoing link edges, an ordered list of child map ids found
 * along one chain of branches. It loads projections, map metadata, non-deleted link edges, active
 * pointers and branch paths in several queries and indexes them into in-memory dictionaries. Each
 * active parent takes its chain from its active pointer's branch path, or else from its most
 * recently updated edge. It then walks that chain and keeps the children that are active and pass
 * the level rule.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Projections.Models;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Default <see cref="ITreeMaterializerService"/> — reads active maps from the
/// database and resolves their child maps along the LTree branch path of each
/// parent's active branch.
///
/// Indexed once per materialization batch:
///  - <c>activeSet</c>: maps with at least one non-deleted projection.
///  - <c>mapMeta</c>: active map <c>(level, notation)</c> for child-level validation.
///  - <c>activePointerByMap</c>: the active pointer's branch id per map.
///  - <c>branchById</c>: the LTree branch path per branch.
///  - <c>linksByParentByBranch</c>: non-deleted link edges grouped parent→branch→edges.
/// </summary>
public partial class TreeMaterializerService : ITreeMaterializerService
{
    /// <inheritdoc/>
    public async Task<(Dictionary<Guid, List<Guid>> ChainByMap, List<Guid> ActiveMapIds)>
        ResolveChainsAsync(CancellationToken ct = default)
    {
        // A map counts as active if any non-deleted projection references it; Distinct lists it
        // once even when it has several projections.
        List<Guid> activeMapIds = await _db.MapProjections
            .AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => p.MapId)
            .Distinct()
            .ToListAsync(ct);

        HashSet<Guid> activeSet = activeMapIds.ToHashSet();

        // Only active maps are loaded, and a null notation becomes an empty string, so the level
        // rule never receives null.
        Dictionary<Guid, (byte Level, string Notation)> mapMeta = await _db.Maps
            .AsNoTracking()
            .Where(candidate => activeSet.Contains(candidate.Id))
            .Select(candidate => new
            {
                candidate.Id,
                candidate.Level,
                Notation = candidate.Notation ?? string.Empty
            })
            .ToDictionaryAsync(candidate => candidate.Id, candidate => (candidate.Level, candidate.Notation), ct);

        List<MapLinkEdge> linkEdges = await _db.MapLinkEdges
            .AsNoTracking()
            .Where(e => !e.IsDeleted)
            .ToListAsync(ct);

        List<ActivePointer> pointers = await _db.ActivePointers
            .AsNoTracking()
            .ToListAsync(ct);

        // Assumes one pointer per map, because a second pointer with the same MapId makes
        // ToDictionary throw.
        Dictionary<Guid, Guid> activePointerByMap = pointers
            .ToDictionary(p => p.MapId, p => p.BranchId);

        // IgnoreQueryFilters also loads branches that the context's filters would hide, so a
        // pointer or edge to such a branch still finds a path; a null Path becomes the default
        // LTree.
        Dictionary<Guid, LTree> branchById = (await _db.Branches
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Select(b => new
            {
                b.Id,
                b.Path
            })
            .ToListAsync(ct))
            .ToDictionary(b => b.Id, b => b.Path.GetValueOrDefault());

        // Example: edges P→C1 on B1 and P→C2 on B2 become P → {B1: [C1], B2: [C2]}.
        Dictionary<Guid, Dictionary<Guid, List<MapLinkEdge>>> linksByParentByBranch = linkEdges
            .GroupBy(e => e.ParentMapId)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(e => e.BranchId).ToDictionary(b => b.Key, b => b.ToList()));

        Dictionary<Guid, List<Guid>> chainByMap = new();
        foreach (KeyValuePair<Guid, Dictionary<Guid, List<MapLinkEdge>>> mapEntry in linksByParentByBranch)
        {
            Guid parentMapId = mapEntry.Key;
            Dictionary<Guid, List<MapLinkEdge>> linksByBranch = mapEntry.Value;

            // Only resolve chains for active maps.
            if (!activeSet.Contains(parentMapId))
                continue;

            List<Guid> chain;
            // With no pointer, or no loaded path for its branch, the parent falls back to the
            // branch of its newest edge; every group from GroupBy holds at least one edge, so
            // First cannot fail.
            if (activePointerByMap.TryGetValue(parentMapId, out Guid activePointerBranchId)
                && branchById.TryGetValue(activePointerBranchId, out LTree activeBranchPath))
            {
                // Single-view: active branch's full LTree path.
                chain = ChainFromBranchPath(activeBranchPath);
            }
            else
            {
                // No active pointer recorded — fall back to the newest-edge branch.
                Guid newestBranchId = linksByBranch.Values
                    .SelectMany(es => es)
                    .OrderByDescending(e => e.LastUpdatedAt)
                    .First()
                    .BranchId;

                // If the newest branch has no known path, the chain is that single branch.
                chain = branchById.TryGetValue(newestBranchId, out LTree newestBranchPath)
                    ? ChainFromBranchPath(newestBranchPath)
                    : new List<Guid>(1) { newestBranchId };
            }

            // Children are ordered by chain position and then by edge order; chain [B1,B2] with
            // B1→C1,C2 and B2→C2,C3 yields [C1,C2,C3].
            HashSet<Guid> seenTargets  = new();
            List<Guid>    matched      = new();

            foreach (Guid branchId in chain)
            {
                if (!linksByBranch.TryGetValue(branchId, out List<MapLinkEdge>? edgesOnBranch))
                    continue;
                foreach (MapLinkEdge edge in edgesOnBranch)
                {
                    if (!activeSet.Contains(edge.ChildMapId))
                        continue;
                    // A child is marked seen before the level check, so one rejected on an earlier
                    // branch is not tried again later.
                    if (!seenTargets.Add(edge.ChildMapId))
                        continue;
                    // The level rule applies only when metadata exists for both maps; if either is
                    // missing, the edge is kept.
                    if (mapMeta.TryGetValue(parentMapId, out (byte Level, string Notation) ps)
                        && mapMeta.TryGetValue(edge.ChildMapId, out (byte Level, string Notation) cs)
                        && !MapHierarchyRules.IsValidChildLevel(ps.Notation, ps.Level, cs.Level))
                    {
                        continue;
                    }
                    matched.Add(edge.ChildMapId);
                }
            }

            // Parents with no matched children get no entry, but activeMapIds still lists every
            // active map.
            if (matched.Count > 0)
                chainByMap[parentMapId] = matched;
        }

        return (chainByMap, activeMapIds);
    }
}
