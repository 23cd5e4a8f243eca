/*
 * Applies a connector style change to the read model for the event's map and branch. It loads that
 * MapProjection, finds the connector by id, builds a new Data record holding the event's style
 * values, and places the rebuilt connector into a copied list that is assigned back to the
 * projection. Records are never edited in place; every change goes through with-expressions. The
 * top-level Type follows the style's EdgeType only when that value is non-null; otherwise the
 * existing type stays. If the projection or the connector is missing, the event is only logged.
 * This method never saves.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handler for ConnectorStyleUpdated event.
/// Updates connector visual style in MapProjection.
/// </summary>
public class ConnectorStyleUpdatedHandler : IDomainEventHandler<ConnectorStyleUpdated>
{
    private readonly ILogger<ConnectorStyleUpdatedHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorStyleUpdatedHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public ConnectorStyleUpdatedHandler(ILogger<ConnectorStyleUpdatedHandler> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(
        ConnectorStyleUpdated e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        // Update MapProjection read model
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is not null)
        {
            // Find and update the connector in Connectors list
            var connector = mapProjection.Connectors.FirstOrDefault(c => c.Id == e.ConnectorId);
            
            if (connector is not null)
            {
                // Build updated connector data
                var updatedData = connector.Data with
                {
                    Color = e.NewStyle.Color,
                    FontSize = e.NewStyle.FontSize,
                    FontBold = e.NewStyle.FontBold,
                    FontItalic = e.NewStyle.FontItalic,
                    LabelPosition = (int)e.NewStyle.LabelPosition,
                    FontUnderline = e.NewStyle.FontUnderline,
                    FontStrikethrough = e.NewStyle.FontStrikethrough,
                    EdgeType = e.NewStyle.EdgeType,
                    LabelBackgroundColor = e.NewStyle.LabelBackgroundColor,
                    LabelBorderColor = e.NewStyle.LabelBorderColor,
                    LabelBorderVisible = e.NewStyle.LabelBorderVisible,
                    LineColor = e.NewStyle.LineColor
                };

                // Create updated connector
                var updatedConnector = connector with
                {
                    Data = updatedData,
                    Type = e.NewStyle.EdgeType ?? connector.Type
                };

                // Replace connector in list
                var index = mapProjection.Connectors.FindIndex(c => c.Id == e.ConnectorId);
                // FindIndex uses the same Id test as the FirstOrDefault lookup above, so it
                // targets the first connector with that Id. Any later connector sharing the Id
                // keeps its old style.
                if (index != -1)
                {
                    // The list is copied and the copy is assigned back, so Connectors receives a
                    // new list instance instead of an in-place edit of the existing one.
                    var connectors = mapProjection.Connectors.ToList();
                    connectors[index] = updatedConnector;
                    mapProjection.Connectors = connectors;
                    // The event's timestamp is recorded rather than the current clock, so
                    // replaying the same event yields the same LastUpdatedAt.
                    mapProjection.LastUpdatedAt = e.Timestamp;

                    _logger.LogDebug("Updated connector style in MapProjection for Connector {ConnectorId}", e.ConnectorId);
                }
            }
            else
            {
                // Reached when the projection exists but holds no connector with this Id. The
                // projection is left exactly as loaded.
                _logger.LogWarning("Connector not found in projection for ConnectorStyleUpdated: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
                    e.AggregateId, e.BranchId, e.ConnectorId);
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for ConnectorStyleUpdated: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}
