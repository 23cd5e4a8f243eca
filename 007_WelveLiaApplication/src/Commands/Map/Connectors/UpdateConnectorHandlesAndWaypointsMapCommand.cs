/*
 * Bundles a connector id, its new waypoint list and both endpoint anchors into one map command,
 * and all four must be set when it is created.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for updating connector waypoints and anchors
/// </summary>
public sealed record UpdateConnectorHandlesAndWaypointsMapCommand : BaseMapCommand
{
    public required Guid ConnectorId { get; init; }
    /// <summary>
    /// Stores the list passed in, not a copy.
    /// </summary>
    public required List<ConnectorWaypoint> Waypoints { get; init; }
    public required ConnectorAnchor SourceAnchor { get; init; }
    public required ConnectorAnchor TargetAnchor { get; init; }
}
