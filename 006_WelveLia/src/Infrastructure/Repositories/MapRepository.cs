/*
 * Loads hierarchy data for many maps in one query, returning each map's path and path level keyed
 * by map id, for whichever BaseHierarchy-derived table the caller names through T.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.NodesMap;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Extensions;

namespace WelveLia.Infrastructure.Repositories;

public class MapRepository : IMapRepository
{
    private readonly PSDatabaseContext _dbContext;
    
    public MapRepository(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    public async Task<Dictionary<Guid, MapHierarchyDto>> GetHierarchyInfoBatchAsync<T>(
        IEnumerable<Guid> mapIds, 
        CancellationToken cancellationToken = default) 
        where T : BaseHierarchy
    {
        // Duplicate ids are removed before filtering, and an empty input returns an empty
        // dictionary without querying the database.
        var mapIdsList = mapIds.Distinct().ToList();
        
        if (mapIdsList.IsEmpty())
            return new();
        
        // Ids with no matching row are absent from the result, and two rows sharing a MapId make
        // ToDictionaryAsync throw on the duplicate key.
        var result = await _dbContext.Set<T>()
            .Where(mh => mapIdsList.Contains(mh.MapId))
            .Select(mh => new MapHierarchyDto(
                mh.MapId, 
                mh.Path,
                mh.Path.NLevel))
#pragma warning disable RCS1163, IDE0060 // Намеренная идиома EF Core
            .ToDictionaryAsync(p => p.MapId, p => p, cancellationToken);
#pragma warning restore RCS1163, IDE0060
        
        return result;
    }
}
