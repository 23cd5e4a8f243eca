/*
 * Immutable projection model of a styled connector that links two canvas nodes.
 */
namespace WelveLia.Projections.Models
{
    using WelveLia.Domain.ProcessModeling.Enums;
    using WelveLia.Shared.Enums;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Record equality compares Markers and Waypoints by list reference, not by their contents.
    /// </summary>
    public record CanvasConnector(
        Guid ConnectorId,
        Guid FromNodeId,
        Guid ToNodeId,
        ConnectionType Type,
        ConnectorStyle Style,
        List<ConnectorMarkerType> Markers,
        List<ConnectorWaypoint> Waypoints
    );
}
