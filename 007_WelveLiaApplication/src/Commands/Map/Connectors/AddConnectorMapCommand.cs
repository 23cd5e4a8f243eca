/*
 * Carries everything needed to add one connector between two map nodes. This includes its id,
 * endpoints, connection type and anchors, plus optional label, font and colour styling, waypoints,
 * markers and properties.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Commands.Map.Connectors;

public sealed record AddConnectorMapCommand : BaseMapCommand
{
    /// <summary>
    /// These required members must be set in the object initializer, so no command can exist
    /// without them.
    /// </summary>
    public required Guid ConnectorId { get; init; }
    public required Guid FromNodeId { get; init; }
    public required Guid ToNodeId { get; init; }
    public required ConnectionType Type { get; init; }
    public required ConnectorAnchor SourceAnchor { get; init; }
    public required ConnectorAnchor TargetAnchor { get; init; }
    public string? Label { get; init; }
    public List<ConnectorWaypoint>? Waypoints { get; init; }
    public List<ConnectorMarkerType>? Markers { get; init; }
    public string? Color { get; init; }
    public int? FontSize { get; init; }
    public bool? FontBold { get; init; }
    public bool? FontItalic { get; init; }
    public bool? FontUnderline { get; init; }
    public bool? FontStrikethrough { get; init; }
    public double? LabelPosition { get; init; }
    /// <summary>
    /// Unlike the other styling members, this one is not nullable and defaults to true, so leaving
    /// it out shows the label border.
    /// </summary>
    public bool LabelBorderVisible { get; init; } = true;
    public string? LabelBorderColor { get; init; }
    public string? LabelBackgroundColor { get; init; }
    public string? EdgeType { get; init; }
    public string? LineColor { get; init; }
    public List<ConnectorPropertyState>? Properties { get; init; }
}
