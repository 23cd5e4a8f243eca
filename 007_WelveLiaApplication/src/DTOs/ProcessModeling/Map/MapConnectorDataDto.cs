/*
 * Holds a map connector's style, anchors, semantic markers, waypoints and custom properties as an
 * immutable record. MapConnectorDto.FromDomain fills it from a ConnectorState, and the anchors
 * drive that DTO's SourceHandle and TargetHandle.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// DTO for Connector Data object in MapConnectorDto.
/// </summary>
public record MapConnectorDataDto
{
    public string? Color { get; init; }
    public int FontSize { get; init; }
    public bool FontBold { get; init; }
    public bool FontItalic { get; init; }
    public int LabelPosition { get; init; }
    public bool FontUnderline { get; init; }
    public bool FontStrikethrough { get; init; }
    /// <summary>
    /// FromDomain sets this to "messageReply" when the markers include MessageReply, even if
    /// MessageInitiating is also present.
    /// </summary>
    public string? MarkerMiddle { get; init; }
    public string? LineStyle { get; init; }
    public string? MarkerStart { get; init; }
    public string? MarkerEnd { get; init; }
    public string? EdgeType { get; init; }
    public string? LabelBackgroundColor { get; init; }
    public string? LabelBorderColor { get; init; }
    public bool LabelBorderVisible { get; init; } = true;
    public string? LineColor { get; init; }
    public bool IsCalloutEdge { get; init; }
    public ConnectorAnchor SourceAnchor { get; init; }
    public ConnectorAnchor TargetAnchor { get; init; }
    public ConnectionType? ConnectionType { get; init; }
    public List<ConnectorMarkerType>? Markers { get; init; }
    public List<MapConnectorWaypointDto>? Waypoints { get; init; }
    public List<MapConnectorPointDto>? Points { get; init; }
    /// <summary>
    /// FromDomain substitutes an empty list when the connector has no properties.
    /// </summary>
    public List<MapElementPropertyDto> Properties { get; init; }
}
