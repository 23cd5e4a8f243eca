/*
 * Supplies discovery with the steps of a stored process map. LoadMapStepsAsync takes the most
 * recently updated non-deleted projection for the map id and turns its labelled nodes into step
 * references built from each node's label and id.
 */
namespace WelveLia.Infrastructure.Ai.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services.Discovery;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Mining.Models;

internal sealed class DiscoveryDataProviderAdapter : IDiscoveryDataProvider
{
    private readonly PSDatabaseContext _dbContext;

    public DiscoveryDataProviderAdapter(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<ProcessStepRef>> LoadMapStepsAsync(
        Guid mapId,
        CancellationToken cancellationToken = default)
    {
        // Several projections can share a MapId, so they are sorted newest first and only the top
        // one is read, without change tracking.
        var activeMap = await _dbContext.MapProjections
            .AsNoTracking()
            .Where(map => map.MapId == mapId && !map.IsDeleted)
            .OrderByDescending(map => map.LastUpdatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // An unknown or deleted map yields an empty list, never null.
        if (activeMap is null)
        {
            return [];
        }

        // Nodes with null data or a null, empty or whitespace label are dropped, so the
        // null-forgiving Data access only runs on nodes that passed the filter.
        return activeMap.Nodes
            .Where(node => !string.IsNullOrWhiteSpace(node.Data?.Label))
            .Select(node => new ProcessStepRef(node.Data!.Label, node.Id))
            .ToList();
    }
}
