/*
 * Returns a node's label for a map branch by reading the stored projection first, then, if skipped
 * or the node is absent there, loading the map aggregate from the repository with long.MaxValue as
 * its third argument.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Services.ProcessModeling.Map
{
    public partial class PropertyMaterializerService : IPropertyMaterializerService
    {
        /// <summary>
        /// Resolves node's current Label. If skipProjection=true, forces event-replay path.
        /// </summary>
        public async Task<string> ResolveNodeLabelAsync(
            Guid mapId, Guid branchId, Guid nodeId, bool skipProjection = false, CancellationToken ct = default)
        {
            if (!skipProjection)
            {
                var projection = await _processDbContext.MapProjections
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);

                var fromProjection = projection?.Nodes.FirstOrDefault(n => n.Id == nodeId);
                // A projected node with a null Label returns "" here without falling back; only a
                // missing projection or node reaches the replay path.
                if (fromProjection != null) return fromProjection.Data.Label ?? "";
            }

            // Projection race or stale projection — fall back to event-sourced state
            var aggregate = await _mapRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);
            var node = aggregate?.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
            // A missing aggregate or node also yields "", so callers cannot tell an absent node
            // from an empty label.
            return node?.Label ?? "";
        }
    }
}
