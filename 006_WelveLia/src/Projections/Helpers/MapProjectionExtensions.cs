using Microsoft.EntityFrameworkCore;
using WelveLia.Projections.Models;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Projections.Helpers;

public static class MapProjectionExtensions
{
    /// <summary>
    /// Checks local (in-memory) change tracker for a matching parent, avoiding the need to query every time when 
    /// creating related entities. Falls back to database query if not found in local tracker.
    /// </summary>
    public static async Task<MapProjection?> GetByMapAndBranchAsync(
        this DbSet<MapProjection> mapProjections,
        Guid mapId,
        Guid branchId,
        CancellationToken ct = default)
    {
        // Local is checked first so a projection added in this context but not yet saved is
        // returned; the database query cannot see it.
        var mapProjection = mapProjections.Local
            .FirstOrDefault(p => p.MapId == mapId && p.BranchId == branchId);

        if (mapProjection is null)
        {
            // Yields null when neither source matches. A loaded row becomes tracked, so the next
            // lookup is served from Local.
            mapProjection = await mapProjections
                .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);
        }

        return mapProjection;
    }
}
