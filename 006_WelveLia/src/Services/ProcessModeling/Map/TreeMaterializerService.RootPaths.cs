/*
 * Materializes hierarchy paths for a set of roots. It first walks the child map to collect every
 * reachable id, then loads map metadata for all of them in one call. Children and roots are then
 * ordered by creation time and passed to DfsMaterializeAsync. A separate helper turns an LTree
 * path back into its chain of ids.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Helpers;


namespace WelveLia.Services.ProcessModeling.Map;

public partial class TreeMaterializerService : ITreeMaterializerService
{

    /// <summary>
    /// Runs full DFS for a set of roots and ensures all of it's nested children are inserted
    /// </summary>
    private async Task MaterializePathsForRootsAsync<TPath>(
    DbSet<TPath> dbSet,
    Dictionary<Guid, List<Guid>> childrenByParent,
    List<Guid> roots,
    CancellationToken ct)
    where TPath : BaseHierarchy, new()
    {
        // The set is seeded with the roots, and Add returns false for ids already seen, so cycles
        // or shared children are never pushed twice and the loop always ends.
        var visitedExpanded = new HashSet<Guid>(roots);
        var stack = new Stack<Guid>(roots);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            if (childrenByParent.TryGetValue(id, out var kids))
            {
                foreach (var k in kids)
                {
                    if (visitedExpanded.Add(k))
                        stack.Push(k);
                }
            }
        }

        Dictionary<Guid, MapMetadata> mapMetadata = await GetMapMetadataAsync(visitedExpanded, ct);


        // Ids without metadata sort last through DateTime.MaxValue. OrderBy is stable, so ties
        // keep their original list order.
        var childrenByParentInsertOrder = childrenByParent.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.OrderBy(id => mapMetadata.TryGetValue(id, out MapMetadata? m) ? m.CreatedOn : DateTime.MaxValue).ToList());

        var insertRoots = roots.OrderBy(id =>
            mapMetadata.TryGetValue(id, out MapMetadata? item) ? item.CreatedOn : DateTime.MaxValue)
            .ToList();

        await DfsMaterializeAsync(dbSet, childrenByParentInsertOrder, insertRoots, mapMetadata, ct);
    }

    /// <summary>
    ///   Turns an LTree path back into the chain of map ids it holds, from the last label to the first.
    /// </summary>
    private static List<Guid> ChainFromBranchPath(LTree path)
    {
        string[] labels = path.ToString()
            .Split('.');
        List<Guid> chain = new(labels.Length);
        // A path "a.b.c" yields [c, b, a], so the deepest node comes first.
        for (int i = labels.Length - 1; i >= 0; i--)
        {
            chain.Add(labels[i].FromLTreeLabel());
        }
        return chain;
    }
}
