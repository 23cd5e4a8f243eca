/*
 * Soft-deletes and restores the projection and graph-edge rows tied to one map, and purges
 * soft-deleted rows once they are old enough. Every change is a bulk EF Core ExecuteUpdateAsync or
 * ExecuteDeleteAsync that runs directly in the database, without loading entities or touching the
 * change tracker. A soft delete or restore stamps LastUpdatedAt with a single timestamp, and
 * ClearDeletedProjections later compares that stamp against its two-day window. After the edges
 * change, both materialized trees are rebuilt so they reflect the new edge set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.ProcessModeling.Projections;

public class ProjectionsService(PSDatabaseContext dbContext,
    ILogger<ProjectionsService> logger,
    IDateTimeProvider dateTimeProvider,
    ITreeMaterializerService treeMaterializerService)
{
    private readonly PSDatabaseContext _dbContext = dbContext;
    private readonly ILogger<ProjectionsService> _logger = logger;
    private readonly IDateTimeProvider _dateTimeProvider = dateTimeProvider;
    private readonly ITreeMaterializerService _treeMaterializerService = treeMaterializerService;

    /// <summary>
    /// Flags the map's live projections as deleted, then releases every link, reference and product
    /// edge touching the map, and finally rebuilds both trees. The trees are rebuilt last because
    /// they are derived from edges that only become final after the four release steps.
    /// </summary>
    public async Task SoftDeleteMapProjectionsAsync(Guid mapId, CancellationToken cancellationToken)
    {
        // One timestamp is shared by every row this call touches, so all of them reach the purge
        // window in ClearDeletedProjections at the same moment.
        var now = _dateTimeProvider.UtcNow;
        int count = await _dbContext.MapProjections
            .Where(p => p.MapId == mapId && !p.IsDeleted)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.LastUpdatedAt, now),
                cancellationToken);
        _logger.LogInformation("Soft-deleted {Count} map projections for map {MapId}", count, mapId);

        await ReleaseParentEdgesOfDeletedChildAsync(mapId, now, cancellationToken);
        await ReleaseChildMapsOfDeletedParentAsync(mapId, now, cancellationToken);
        await ReleaseReferenceEdgesOfDeletedMapAsync(mapId, now, cancellationToken);
        await ReleaseProductEdgesOfDeletedMapAsync(mapId, now, cancellationToken);

        await _treeMaterializerService.RebuildAnalyticTreeAsync(cancellationToken);
        await _treeMaterializerService.RebuildProductTreeAsync(cancellationToken);
    }

    /// <summary>
    /// Soft-deletes the link edges where the deleted map is the child, which detaches it from its
    /// parents. It logs only when at least one row changed.
    /// </summary>
    private async Task ReleaseParentEdgesOfDeletedChildAsync(Guid deletedMapId, DateTimeOffset now, CancellationToken ct)
    {
        int count = await _dbContext.MapLinkEdges
            .Where(e => e.ChildMapId == deletedMapId && !e.IsDeleted)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.LastUpdatedAt, now),
                ct);
        if (count > 0)
            _logger.LogInformation("Released {Count} parent map links pointing to deleted child map {ChildMapId}", count, deletedMapId);
    }

    /// <summary>
    /// Soft-deletes the link edges where the deleted map is the parent, which leaves its former
    /// children without a live parent edge through this map.
    /// </summary>
    private async Task ReleaseChildMapsOfDeletedParentAsync(Guid deletedMapId, DateTimeOffset now, CancellationToken ct)
    {
        int count = await _dbContext.MapLinkEdges
            .Where(e => e.ParentMapId == deletedMapId && !e.IsDeleted)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.LastUpdatedAt, now),
                ct);
        if (count > 0)
            _logger.LogInformation("Released {Count} child map links from deleted parent map {ParentMapId}", count, deletedMapId);
    }

    /// <summary>
    /// Reference edges are released whether the deleted map is the referencing side or the
    /// referenced side.
    /// </summary>
    private async Task ReleaseReferenceEdgesOfDeletedMapAsync(Guid deletedMapId, DateTimeOffset now, CancellationToken ct)
    {
        int count = await _dbContext.MapReferenceEdges
            .Where(e => !e.IsDeleted && (e.ParentMapId == deletedMapId || e.ReferencedMapId == deletedMapId))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.LastUpdatedAt, now),
                ct);
        if (count > 0)
            _logger.LogInformation("Released {Count} reference edges for deleted map {MapId}", count, deletedMapId);
    }

    /// <summary>
    /// Product edges are released whether the deleted map is the parent or the child.
    /// </summary>
    private async Task ReleaseProductEdgesOfDeletedMapAsync(Guid deletedMapId, DateTimeOffset now, CancellationToken ct)
    {
        int count = await _dbContext.ProductLinkEdges
            .Where(e => !e.IsDeleted && (e.ParentMapId == deletedMapId || e.ChildMapId == deletedMapId))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.LastUpdatedAt, now),
                ct);
        if (count > 0)
            _logger.LogInformation("Released {Count} product link edges for deleted map {MapId}", count, deletedMapId);
    }

    /// <summary>
    /// Reverses a soft delete. Projections are restored first, then link edges and product edges,
    /// and the trees are rebuilt last. An edge is restored only where that does not give a child a
    /// second live parent edge.
    /// </summary>
    public async Task RestoreMapProjectionsAsync(Guid mapId, CancellationToken cancellationToken)
    {
        var now = _dateTimeProvider.UtcNow;
        // IgnoreQueryFilters lets the query reach deleted rows even if a global filter hides them
        // from ordinary queries.
        int count = await _dbContext.MapProjections
            .IgnoreQueryFilters()
            .Where(p => p.MapId == mapId && p.IsDeleted)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, false)
                .SetProperty(x => x.LastUpdatedAt, now),
                cancellationToken);
        _logger.LogInformation("Restored {Count} map projections for map {MapId}", count, mapId);

        // Restores edges where this map is the child, but only if the map has no live child edge
        // yet. Example: map M was under P1, and a new live edge now places M under P2. The
        // subquery finds that edge, so M stays under P2.
        int childCount = await _dbContext.MapLinkEdges
            .Where(e => e.ChildMapId == mapId
                     && e.IsDeleted
                     && !_dbContext.MapLinkEdges.Any(a => a.ChildMapId == mapId && !a.IsDeleted))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, false)
                .SetProperty(x => x.LastUpdatedAt, now),
                cancellationToken);

        // Restores edges where this map is the parent, separately for each child. An edge is
        // skipped if its child already has a live edge, for example because it was re-parented
        // while this map was deleted.
        int parentCount = await _dbContext.MapLinkEdges
            .Where(e => e.ParentMapId == mapId && e.IsDeleted && !_dbContext.MapLinkEdges.Any(a => a.ChildMapId == e.ChildMapId && !a.IsDeleted))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, false)
                .SetProperty(x => x.LastUpdatedAt, now),
                cancellationToken);

        _logger.LogInformation("Restored {ChildCount} child edges and {ParentCount} parent edges for map {MapId}",
            childCount, parentCount, mapId);

        // Applies the same single-live-parent check as the link edges above, this time to product
        // edges.
        int prodChildCount = await _dbContext.ProductLinkEdges
            .Where(e => e.ChildMapId == mapId
                     && e.IsDeleted
                     && !_dbContext.ProductLinkEdges.Any(a => a.ChildMapId == mapId && !a.IsDeleted))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, false)
                .SetProperty(x => x.LastUpdatedAt, now),
                cancellationToken);

        int prodParentCount = await _dbContext.ProductLinkEdges
            .Where(e => e.ParentMapId == mapId && e.IsDeleted && !_dbContext.ProductLinkEdges.Any(a => a.ChildMapId == e.ChildMapId && !a.IsDeleted))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, false)
                .SetProperty(x => x.LastUpdatedAt, now),
                cancellationToken);

        if (prodChildCount + prodParentCount > 0)
            _logger.LogInformation("Restored {ChildCount} product child edges and {ParentCount} product parent edges for map {MapId}",
                prodChildCount, prodParentCount, mapId);

        // Rebuilds the trees after all restores, so restored edges appear in the materialized
        // trees.
        await _treeMaterializerService.RebuildAnalyticTreeAsync(cancellationToken);
        await _treeMaterializerService.RebuildProductTreeAsync(cancellationToken);
    }

    /// <summary>
    /// Полностью очищает локальные projections по удалённым картам.
    /// </summary>
    public async Task ClearDeletedProjections()
    {
        // A row qualifies when LastUpdatedAt plus two days is not later than now. Example:
        // soft-deleted at 10:00 on day 1, it is removed by any run at or after 10:00 on day 3.
        var currentTime = _dateTimeProvider.UtcNow;

        // This physically removes rows, so a purged projection can no longer be brought back by
        // RestoreMapProjectionsAsync.
        var deletedCount = await _dbContext.MapProjections
            .Where(p => p.IsDeleted && p.LastUpdatedAt.AddDays(2) <= currentTime)
            .ExecuteDeleteAsync();

        _logger.LogInformation("Deleted {Count} deleted projections", deletedCount);

        // Reference and product edges use the same two-day window, measured from the timestamp
        // written when they were released.
        var deletedReferenceEdgesCount = await _dbContext.MapReferenceEdges
            .Where(e => e.IsDeleted && e.LastUpdatedAt.AddDays(2) <= currentTime)
            .ExecuteDeleteAsync();

        _logger.LogInformation("Deleted {Count} deleted reference edges", deletedReferenceEdgesCount);

        var deleteProductEdgesCount = await _dbContext.ProductLinkEdges
            .Where(e => e.IsDeleted && e.LastUpdatedAt.AddDays(2) <= currentTime)
            .ExecuteDeleteAsync();

        _logger.LogInformation("Deleted {Count} deleted product link edges", deleteProductEdgesCount);
    }
}
