using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using WelveLia.Projections.Models;

namespace WelveLia.Services.ProcessModeling.Map;

public class ProductLinkEdgeService(PSDatabaseContext db) : IProductLinkEdgeService, IScopedService
{
    /// <summary>
    /// Changes are only tracked on the context; nothing is written until the context is saved.
    /// </summary>
    public async Task UpsertEdges(Guid mapId, Guid branchId, IReadOnlyCollection<Guid> childrenIds, CancellationToken cancellationToken = default)
    {
        // Duplicate child ids collapse here, and an empty collection soft-deletes every live edge
        // of this parent.
        var newIds = childrenIds.ToHashSet();
        var now = DateTimeOffset.UtcNow;

        // 1) Encontrar arestas existentes desse pai
        var existing = await db.ProductLinkEdges
            .Where(e => e.ParentMapId == mapId && !e.IsDeleted)
            .ToListAsync(cancellationToken);

        // Assumes at most one live edge per child for this parent, because a duplicate makes
        // ToDictionary throw.
        var existingByChild = existing.ToDictionary(e => e.ChildMapId);

        // 2) Soft-delete arestas desse pai que não existem mais
        foreach (var edge in existing)
        {
            if (!newIds.Contains(edge.ChildMapId))
            {
                edge.IsDeleted = true; // Soft-exclusion!
                edge.LastUpdatedAt = now;
            }
        }

        // Desativar edges de OUTROS pais se o filho agora pertence a este MAP
        var otherParentEdges = await db.ProductLinkEdges
            .Where(e => newIds.Contains(e.ChildMapId) && e.ParentMapId != mapId && !e.IsDeleted)
            .ToListAsync(cancellationToken);

        // A child keeps a single live parent, so claiming it here retires its edges under any
        // other map.
        foreach (var edge in otherParentEdges)
        {
            edge.IsDeleted = true;
            edge.LastUpdatedAt = now;
        }

        // 3) Adicionar novas arestas ou atualizar as existentes
        foreach (var childId in newIds)
        {
            // Only live edges are reused, so a child whose edge was soft-deleted gets a new row.
            if (existingByChild.TryGetValue(childId, out var edge))
            {
                // Aresta já existia — atualizar branch
                edge.BranchId = branchId;
                edge.LastUpdatedAt = now;
            }
            else
            {
                // Criar nova aresta
                db.ProductLinkEdges.Add(new ProductLinkEdge
                {
                    BranchId = branchId,
                    ParentMapId = mapId,
                    ChildMapId = childId,
                    LastUpdatedAt = now,
                    IsDeleted = false,
                });
            }
        }
    }
}
