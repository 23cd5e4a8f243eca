/*
 * Removes a property from a node's effective-property row on a PropertyRemovedFromNode event.
 * Unlike the add path, the row is only looked up, never created, so a node with no row just logs a
 * warning.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Nodes;

public class PropertyRemovedFromNodeHandler : IDomainEventHandler<PropertyRemovedFromNode>
{
    private readonly ILogger<PropertyRemovedFromNodeHandler> _logger;

    public PropertyRemovedFromNodeHandler(ILogger<PropertyRemovedFromNodeHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(PropertyRemovedFromNode e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var np = await db.AnalyticEffectivePropertyValues.GetByElementAsync(e.AggregateId, e.BranchId, e.NodeId, ct);

        if (np is not null)
        {
            // RemoveAll drops every entry with the event's PropertyId and returns how many it
            // removed; with two duplicate entries it returns 2 and both go.
            var removed = np.Properties.RemoveAll(p => p.PropertyId == e.PropertyId);

            // The timestamp and modified marking change only when something was removed; a
            // property that is already absent leaves the row as it was and logs a warning.
            if (removed > 0)
            {
                np.LastUpdatedAt = e.Timestamp;

                db.MarkPropertiesModified(np);

                _logger.LogDebug("Removed property {PropertyId} from node {NodeId}",
                    e.PropertyId, e.NodeId);
            }
            else
            {
                _logger.LogWarning("Property {PropertyId} not found on node {NodeId}",
                    e.PropertyId, e.NodeId);
            }
        }
        else
        {
            _logger.LogWarning("NodePropertiesProjection not found for node {NodeId} in Map={MapId}, Branch={BranchId}",
                e.NodeId, e.AggregateId, e.BranchId);
        }
    }
}
