using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Synchronous product-edge bookkeeping for the SharedService silo.
/// Replaces every edge owned by one parent with the supplied child set
/// in a single per-tree open connection.
///
/// Used by the publish path for <see cref="WelveLia.Shared.Enums.TreeType.Product"/>
/// commits so the service map serviced by <c>productRoot</c> is part
/// of the publish transaction — the legacy
/// <see cref="WelveLia.Projections.MaterializedViews.ProductEdgeProjection"/>
/// hits an EF <c>Validate</c> race when it tries to write
/// <c>ProductLinkEntity</c> rows through the projector's DI scope.
///
/// Read paths do NOT go through this service — they still read the
/// materialized view populated by the projection, which the
/// <c>MapAggregateProducedEvent</c>-triggered projector keeps in
/// sync.
/// </summary>
public interface IProductLinkEdgeService : IScopedService
{
    /// <summary>
    /// Given the replace semantics above, an empty childrenIds leaves the parent with no edges.
    /// </summary>
    Task UpsertEdges(
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<Guid> childrenIds,
        CancellationToken cancellationToken = default);
}
