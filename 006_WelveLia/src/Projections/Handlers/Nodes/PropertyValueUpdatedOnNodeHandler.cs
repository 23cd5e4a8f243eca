/*
 * Applies a node property value change to the node's effective property value record in a map
 * branch. The record is found by map, branch and node, the matching property is located by id, and
 * its value fields are overwritten from the event. The record is then flagged as modified so the
 * change is stored when the context is saved. A missing record or property only logs a warning and
 * changes nothing.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

namespace WelveLia.Projections.Handlers.Nodes;

public class PropertyValueUpdatedOnNodeHandler : IDomainEventHandler<PropertyValueUpdatedOnNode>
{
  private readonly ILogger<PropertyValueUpdatedOnNodeHandler> _logger;

  public PropertyValueUpdatedOnNodeHandler(ILogger<PropertyValueUpdatedOnNodeHandler> logger)
  {
    _logger = logger;
  }

  public async Task HandleAsync(PropertyValueUpdatedOnNode e, PSDatabaseContext db, CancellationToken ct = default)
  {
    var analyticEffectiveProps = await db.AnalyticEffectivePropertyValues
      .GetByElementAsync(e.AggregateId, e.BranchId, e.NodeId, ct);

    if (analyticEffectiveProps != null)
    {
      var targetPropIndex = analyticEffectiveProps.Properties.FindIndex(p => p.PropertyId == e.PropertyId);

      // Only NodePropertyState entries are updated; a matching id of any other type is logged as
      // not found.
      if (targetPropIndex != -1 && analyticEffectiveProps.Properties[targetPropIndex] is NodePropertyState actualTargetProp)
      {
        // Each field is assigned straight from the event, so a null in the event clears the stored
        // value.
        actualTargetProp.Value = e.NewValue;
        actualTargetProp.AdditionalValue = e.AdditionalValue;
        actualTargetProp.OrgStructValues = e.OrgStructValues;
        actualTargetProp.CatalogRowValues = CatalogPropertyValues.Complete(e.CatalogRowValues);
        actualTargetProp.FileEntities = e.FileEntities;
        analyticEffectiveProps.LastUpdatedAt = e.Timestamp;
        // The Properties list is changed in place rather than reassigned, so the record is flagged
        // explicitly here.
        db.MarkPropertiesModified(analyticEffectiveProps);
        _logger.LogDebug("Updated property {PropertyId} value on node {NodeId}", e.PropertyId, e.NodeId);
      }
      else
        _logger.LogWarning("Property {PropertyId} not found on node {NodeId}", e.PropertyId, e.NodeId);
    }
    else
      _logger.LogWarning("NodePropertiesProjection not found for node {NodeId} in Map={MapId}, Branch={BranchId}", e.NodeId, e.AggregateId, e.BranchId);
  }
}
