/*
 * Adds one property value to a node's effective-property row when a PropertyAddedToNode event
 * arrives. The row is fetched or created for the node as a Node element, and a NodePropertyState
 * built from the event is appended to its Properties. The row's timestamp and its modified marking
 * are then updated.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Projections.Handlers.Nodes;

public class PropertyAddedToNodeHandler : IDomainEventHandler<PropertyAddedToNode>
{
    private readonly ILogger<PropertyAddedToNodeHandler> _logger;

    public PropertyAddedToNodeHandler(ILogger<PropertyAddedToNodeHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(PropertyAddedToNode e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var np = await db.AnalyticEffectivePropertyValues.GetOrCreateForElementAsync(
            e.AggregateId, e.BranchId, e.NodeId, PropertyElementType.Node, e.Timestamp, ct);

        // Duplicate guard: if an entry with the same PropertyId is already present, the event is
        // skipped with a warning, so a replayed event does not add a second copy.
        if (np.Properties.Any(p => p.PropertyId == e.PropertyId))
        {
            _logger.LogWarning("Property {PropertyId} already exists on node {NodeId}",
                e.PropertyId, e.NodeId);
            return;
        }

        np.Properties.Add(new NodePropertyState(
            propertyId: e.PropertyId,
            propertyTemplateId: e.PropertyTemplateId,
            value: e.Value,
            additionalValue: e.AdditionalValue,
            catalogRowValues: Shared.DTOs.ProcessModeling.Properties.Catalogs.CatalogPropertyValues.Complete(e.CatalogRowValues),
            orgStructValues: e.OrgStructValues,
            fileEntities: e.FileEntities
        ));
        np.LastUpdatedAt = e.Timestamp;

        // Properties was changed in place by Add, and MarkPropertiesModified is called on the row
        // after that change and after the timestamp update.
        db.MarkPropertiesModified(np);

        _logger.LogDebug("Added property {PropertyId} to node {NodeId}", e.PropertyId, e.NodeId);
    }
}
