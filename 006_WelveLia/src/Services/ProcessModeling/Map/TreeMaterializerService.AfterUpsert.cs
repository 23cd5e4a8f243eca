using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.ProcessModeling.Map;

public partial class TreeMaterializerService : ITreeMaterializerService
{
    /// <summary>
    /// Runs after a Map upsert. If the Map row is missing, the call returns without attaching or
    /// detaching anything.
    /// </summary>
    public async Task MaterializeAfterUpsertAsync(Guid mapId, CancellationToken ct = default)
    {
        // Resolve notation + level in a single cheap AsNoTracking query. Only
        // the two scalar columns we care about are projected from the entity.
        var map = await _db.Maps
            .AsNoTracking()
            .Where(candidate => candidate.Id == mapId)
            .Select(candidate => new { candidate.Notation, candidate.Level })
            .FirstOrDefaultAsync(ct);
        
        if (map is null) 
            return;

        // Resolve the current parent. ParentMapId lives on the MapLinkEdge
        // that points at this Map, not on Map itself.
        var parentMapId = await _db.MapLinkEdges
            .AsNoTracking()
            .Where(edge => edge.ChildMapId == mapId && !edge.IsDeleted)
            .Select(edge => (Guid?)edge.ParentMapId)
            .FirstOrDefaultAsync(ct);
            
        // The Guid? cast makes "no live edge" come back as null rather than Guid.Empty. A root Map
        // then keeps its own attachment untouched, but its children are still re-evaluated.
        if (parentMapId.HasValue)
        {
            // Resolve the parent's notation and level to decide whether this
            // Map fits below it.
            var parent = await _db.Maps
                .AsNoTracking()
                .Where(candidate => candidate.Id == parentMapId.Value)
                .Select(candidate => new { candidate.Notation, candidate.Level })
                .FirstOrDefaultAsync(ct);

            // An edge that points at a missing parent Map leaves this Map's attachment unchanged.
            if (parent is not null)
            {
                if (MapHierarchyRules.IsValidChildLevel(parent.Notation, parent.Level, map.Level))
                    // Attach in the same transaction as the Map upsert.
                    await AttachAnalyticAsync(parentMapId.Value, mapId, ct);
                else
                    await DetachAnalyticAsync(mapId, ct);
            }
        }

        // Resolve the current children: each of them is re-evaluated against
        // this Map's notation and level.
        var childIds = await _db.MapLinkEdges
            .AsNoTracking()
            .Where(edge => edge.ParentMapId == mapId && !edge.IsDeleted)
            .Select(edge => edge.ChildMapId)
            .Distinct()
            .ToListAsync(ct);

        if (childIds.Count == 0)
            return;

        // Child ids with no Map row drop out here, so they are neither attached nor detached.
        var children = await _db.Maps
            .AsNoTracking()
            .Where(candidate => childIds.Contains(candidate.Id))
            .Select(candidate => new { candidate.Id, candidate.Level })
            .ToListAsync(ct);

        foreach (var child in children)
        {
            // Each child is judged by this Map's notation, not by its own.
            if (MapHierarchyRules.IsValidChildLevel(map.Notation, map.Level, child.Level))
                await AttachAnalyticAsync(mapId, child.Id, ct);
            else
                await DetachAnalyticAsync(child.Id, ct);
        }
    }
}
