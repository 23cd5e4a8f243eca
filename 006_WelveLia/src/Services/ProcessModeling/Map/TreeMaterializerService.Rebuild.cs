using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;
namespace WelveLia.Services.ProcessModeling.Map;

public partial class TreeMaterializerService : ITreeMaterializerService
{
    private async Task RebuildProductTreeCoreAsync(CancellationToken ct)
    {
        var cancellationToken = ct;

        var activeMapIds = await _db.MapProjections
            .AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => p.MapId)
            .Distinct()
            .ToListAsync(cancellationToken);

        var activeSet = activeMapIds.ToHashSet();

        var published = await ChooseProductVersionsAsync(activeSet, cancellationToken);

        var publishedBranchByMap = published.ToDictionary(p => p.MapId, p => p.SourceBranchId);
        var publishedMapIds = published.Select(p => p.MapId).ToHashSet();

        var edges = await _db.ProductLinkEdges
            .AsNoTracking()
            .Where(e => !e.IsDeleted)
            .ToArrayAsync(cancellationToken);

        // An edge counts only if it lies on the branch of the version chosen for its parent map
        // and the child map also has a chosen version.
        var allEdges = edges
            .Where(e => publishedBranchByMap.TryGetValue(e.ParentMapId, out var b) && b == e.BranchId
                     && publishedMapIds.Contains(e.ChildMapId))
            .Select(e => (e.ParentMapId, e.ChildMapId));
        await RebuildFullTreeAsync(_db.ProductHierarchies, allEdges, publishedMapIds, cancellationToken);
    }



    public Task RebuildAnalyticTreeAsync(CancellationToken ct)
        => ExecuteInTreeTransactionAsync<AnalyticHierarchy>(() => RebuildAnalyticTreeCoreAsync(ct), ct);

    private async Task RebuildAnalyticTreeCoreAsync(CancellationToken ct)
    {
        var cancellationToken = ct;

        var (childrenByParent, publishedMapIds) = await BuildInheritedAnalyticChildrenByParentAsync(cancellationToken);
        var allEdges = childrenByParent.SelectMany(kvp => kvp.Value.Select(child => (kvp.Key, child)));
        await RebuildFullTreeAsync(_db.AnalyticHierarchies, allEdges, publishedMapIds, cancellationToken);
    }

    /// <summary>
    /// The published version of each active map that the product tree shows: its highest one, or the one
    /// before it while that one is pending approval.
    /// </summary>
    private async Task<List<PublishedVersionEntity>> ChooseProductVersionsAsync(HashSet<Guid> activeSet,
        CancellationToken cancellationToken)
    {
        // This takes the highest version number per active map, so each map appears at most once
        // and a ToDictionary over the result cannot hit duplicate keys.
        var published = await _db.PublishedVersions
            .AsNoTracking()
            .Where(p => activeSet.Contains(p.MapId))
            .GroupBy(p => p.MapId)
            .Select(g => g.OrderByDescending(x => x.PublishedVersionNumber).First())
            .ToListAsync(cancellationToken);

        // While an approval is in progress the tree must keep using the graph from the
        // previous published version.
        var pendingApprovalMapIds = await _db.ApprovalProcesses
            .AsNoTracking()
            .Where(ap => activeSet.Contains(ap.MapId)
                      && ap.CurrentState != ApprovalState.Approved
                      && ap.CurrentState != ApprovalState.Published
                      && ap.CurrentState != ApprovalState.Cancelled)
            .Select(ap => ap.MapId)
            .ToHashSetAsync(cancellationToken);

        // Also cover the race window between workflow approval event and downstream statement side-effects:
        // if a version is approved but not yet physically published, keep using the graph from the
        // immediately previous published version for that map.
        pendingApprovalMapIds.UnionWith(
            published
                .Where(pv => pv.IsApproved && !pv.PublishedAt.HasValue)
                .Select(pv => pv.MapId));

        // This skips the extra query when no map is pending.
        if (pendingApprovalMapIds.Count > 0)
        {
            var publishedByMap = await _db.PublishedVersions
                .AsNoTracking()
                .Where(p => pendingApprovalMapIds.Contains(p.MapId))
                .OrderByDescending(p => p.PublishedVersionNumber)
                .ToListAsync(cancellationToken);

            // The rows are sorted by descending version number, so Skip(1) takes the
            // second-highest. For example, with versions 5, 4 and 3 the tree uses 4. Groups with a
            // single version are left out.
            var previousByMap = publishedByMap
                .GroupBy(p => p.MapId)
                .Where(g => g.Count() > 1)
                .ToDictionary(g => g.Key, g => g.Skip(1).First());

            // Pending maps fall back to their previous published version. A map whose only
            // published version is pending has no fallback, gets null here and is filtered out, so
            // it drops out of the tree with its edges.
            published = published
                .Select(pv => pendingApprovalMapIds.Contains(pv.MapId)
                    ? previousByMap.GetValueOrDefault(pv.MapId)
                    : pv)
                .Where(pv => pv is not null)!
                .ToList();
        }

        return published;
    }

    public async Task RebuildProductSubtreeAsync(Guid rootMapId, CancellationToken ct)
    {
        var cancellationToken = ct;

        // 1. فقط مپ‌های فعال (که در MapProjections هستند)
        var activeMapIds = await _db.MapProjections
            .AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => p.MapId)
            .Distinct()
            .ToListAsync(cancellationToken);

        var activeSet = activeMapIds.ToHashSet();

        // 2. The published version chosen for each active map: the highest one, or the one before
        // it while that one is pending approval.
        var published = await ChooseProductVersionsAsync(activeSet, cancellationToken);

        // Edges are matched against the branch of each map's chosen published version.
        var publishedBranchByMap = published.ToDictionary(p => p.MapId, p => p.SourceBranchId);
        var publishedMapIds = published.Select(p => p.MapId).ToHashSet();

        // 3. فقط یال‌هایی که شعبه منتشر شده را دارند
        var edges = await _db.ProductLinkEdges
            .AsNoTracking()
            .Where(e => !e.IsDeleted)
            .ToListAsync(cancellationToken);

        var childrenByParent = edges
            .Where(e => publishedBranchByMap.TryGetValue(e.ParentMapId, out var b) && b == e.BranchId
                     && publishedMapIds.Contains(e.ChildMapId))
            .GroupBy(e => e.ParentMapId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.ChildMapId).Distinct().ToList());

        var (affected, roots) = CollectSubgraph(childrenByParent, rootMapId);

        // حذف و بازسازی فقط subtree
        await ExecuteInTreeTransactionAsync<ProductHierarchy>(async () =>
        {
            // Deleting before materializing in the same transaction keeps old and new paths for
            // these nodes from existing side by side.
            await DeletePathsAsync(_db.ProductHierarchies, affected, cancellationToken);
            await MaterializePathsForRootsAsync(_db.ProductHierarchies, childrenByParent, roots, cancellationToken);
        }, ct);
    }

    public async Task RebuildAnalyticSubtreeAsync(Guid rootMapId, CancellationToken ct)
    {
        var cancellationToken = ct;
        // The published map set is not needed here, because only nodes reachable from the root are
        // rebuilt.
        var (childrenByParent, _) = await BuildInheritedAnalyticChildrenByParentAsync(cancellationToken);
        var (affected, roots) = CollectSubgraph(childrenByParent, rootMapId);

        await ExecuteInTreeTransactionAsync<AnalyticHierarchy>(async () =>
        {
            await DeletePathsAsync(_db.AnalyticHierarchies, affected, cancellationToken);
            await MaterializePathsForRootsAsync(_db.AnalyticHierarchies, childrenByParent, roots, cancellationToken);
        }, ct);
    }

    // ------------------- محاسبات subtree -------------------

    private static (HashSet<Guid> Affected, List<Guid> Roots) CollectSubgraph(
        Dictionary<Guid, List<Guid>> childrenByParent,
        Guid root)
    {
        var affected = new HashSet<Guid>();
        var stack = new Stack<Guid>();
        stack.Push(root);
        // The root is always included, even with no children, so its own stored paths are deleted
        // and rebuilt.
        affected.Add(root);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (childrenByParent.TryGetValue(current, out var children))
            {
                foreach (var child in children)
                {
                    // Add returns false for a node already seen. Shared children and cycles are
                    // therefore walked once, and the loop always ends.
                    if (affected.Add(child))
                        stack.Push(child);
                }
            }
        }

        // ریشه subtree، خودش root است
        return (affected, new List<Guid> { root });
    }

    private static async Task DeletePathsAsync<TPath>(
        DbSet<TPath> dbSet,
        HashSet<Guid> nodeIds,
        CancellationToken ct) where TPath : BaseHierarchy
    {
        // Batches of 2000 keep each IN list's parameter count bounded, and each batch is its own
        // DELETE. An empty set issues no statement.
        var batches = nodeIds.Chunk(2000);
        foreach (var batch in batches)
            await dbSet.Where(p => batch.Contains(p.MapId)).ExecuteDeleteAsync(ct);
    }
}
