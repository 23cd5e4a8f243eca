using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Application.DTOs.AutoLayout;

/// <summary>
/// Per-connector routing update returned by the auto-layout engine. Carries
/// three sub-shapes: source anchor, target anchor, and (optional) explicit
/// midpoints, so the caller can apply the result without re-running routing.
/// </summary>
public sealed record ConnectorRoutingUpdate
{
    /// <summary>
    /// Every object initializer must set ConnectorId and both anchors, but may omit Waypoints.
    /// </summary>
    public required Guid ConnectorId { get; init; }
    public required ConnectorAnchor SourceAnchor { get; init; }
    public required ConnectorAnchor TargetAnchor { get; init; }
    public List<WaypointDto> Waypoints { get; init; }
}
