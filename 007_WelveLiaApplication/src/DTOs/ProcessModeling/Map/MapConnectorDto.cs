using System.Text.Json.Serialization;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Helpers;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// DTO for Connector Map element.
/// </summary>
public record MapConnectorDto : MapBaseConnectorDto
{
    /// <summary>
    /// Connector type (straight, orthogonal, etc.).
    /// </summary>
    public required string Type { get; init; } = "straight";

    /// <summary>
    /// Connector data with style and waypoints.
    /// </summary>
    public required MapConnectorDataDto Data { get; init; }

    /// <summary>
    /// Marker start type.
    /// </summary>
    public string? MarkerStart { get; set; }

    /// <summary>
    /// Marker end type.
    /// </summary>
    public string? MarkerEnd { get; set; }

    /// <summary>
    /// Z-index for layering.
    /// </summary>
    public int ZIndex { get; init; } = 20;

    /// <summary>
    /// Label style properties for SVG text rendering.
    /// </summary>
    public MapConnectorLabelStyleDto? LabelStyle { get; init; }

    /// <summary>
    /// Source connection handle (extracted from SourceAnchor).
    /// </summary>
    [JsonIgnore]
    public string? SourceHandle => ConnectorAnchors.ToNearestLegacyHandle(Data?.SourceAnchor, source: true);

    /// <summary>
    /// Target connection handle (extracted from TargetAnchor).
    /// </summary>
    [JsonIgnore]
    public string? TargetHandle => ConnectorAnchors.ToNearestLegacyHandle(Data?.TargetAnchor, source: false);

    /// <summary>
    /// Creates a MapConnectorDto from a ConnectorState domain object.
    /// </summary>
    public static MapConnectorDto FromDomain(ConnectorState connector)
    {
        // Convert markers to strings
        var markers = connector.Markers ?? new List<ConnectorMarkerType>();
        // A missing style falls back to a default ConnectorStyle, so the label and data fields
        // take its defaults instead of failing on null.
        var style = connector.Style ?? new ConnectorStyle();
        // An empty or missing edge type becomes "step". This value also becomes Type, so the
        // record's "straight" default never applies here.
        var edgeType = !string.IsNullOrEmpty(style.EdgeType) ? style.EdgeType : "step";

        // Get visual properties from connection type
        var visualProperties = ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(connector.Type);
        // Start and end markers and line style come only from the connection type. The same marker
        // values go both on the DTO and in Data.
        var markerStart = visualProperties.MarkerStart;
        var markerEnd = visualProperties.MarkerEnd;
        var lineStyle = visualProperties.LineStyle;
        var defaultMarkerMiddle = visualProperties.MarkerMiddle;

        // Map semantic markers to message markers
        string? markerMiddle = defaultMarkerMiddle;
        // The checks run in this order, so when both message markers are present the reply marker
        // wins. With neither, the connection type's middle marker stays.
        if (markers.Contains(ConnectorMarkerType.MessageInitiating))
        {
            markerMiddle = "messageInitiating";
        }
        if (markers.Contains(ConnectorMarkerType.MessageReply))
        {
            markerMiddle = "messageReply";
        }

        // Label style
        var labelStyle = new MapConnectorLabelStyleDto
        {
            Fill = style.Color,
            FontSize = style.FontSize,
            FontStyle = style.FontItalic ? "italic" : "normal",
            FontWeight = style.FontBold ? 700 : 400,
            TextDecoration = GetTextDecoration(style.FontUnderline, style.FontStrikethrough)
        };

        // Connector data
        var connectorData = new MapConnectorDataDto
        {
            SourceAnchor = connector.SourceAnchor ?? ConnectorAnchors.TopCenter,
            TargetAnchor = connector.TargetAnchor ?? ConnectorAnchors.TopCenter,
            Color = style.Color,
            FontSize = style.FontSize,
            FontBold = style.FontBold,
            FontItalic = style.FontItalic,
            FontUnderline = style.FontUnderline,
            FontStrikethrough = style.FontStrikethrough,
            LabelPosition = (int)style.LabelPosition,
            LineStyle = lineStyle,
            MarkerStart = markerStart,
            MarkerEnd = markerEnd,
            MarkerMiddle = markerMiddle,
            EdgeType = edgeType,
            LabelBackgroundColor = style.LabelBackgroundColor,
            LabelBorderColor = style.LabelBorderColor,
            LabelBorderVisible = style.LabelBorderVisible,
            LineColor = style.LineColor,
            IsCalloutEdge = false,
            ConnectionType = connector.Type,
            Markers = connector.Markers, // Store semantic markers in data
            Waypoints = connector.Waypoints?.Select(w => new MapConnectorWaypointDto(w.X, w.Y, (int)w.Index)).ToList() ?? new List<MapConnectorWaypointDto>(),
            Properties = connector.Properties?.Select(p => new MapElementPropertyDto(p.PropertyId, p.PropertyTemplateId, p.Value)).ToList() ?? new List<MapElementPropertyDto>()
        };

        // ZIndex keeps its default of 20. Data.Markers stays null when the stored list is null,
        // while waypoints and properties become empty lists.
        return new MapConnectorDto
        {
            Id = connector.ConnectorId,
            Source = connector.FromNodeId,
            Target = connector.ToNodeId,
            Type = edgeType,
            Label = connector.Label ?? string.Empty,
            MarkerStart = markerStart,
            MarkerEnd = markerEnd,
            LabelStyle = labelStyle,
            Data = connectorData
        };
    }

    /// <summary>
    /// Maps the two font flags to a CSS text-decoration value: both set gives "line-through
    /// underline", neither gives "none".
    /// </summary>
    private static string GetTextDecoration(bool underline, bool strikethrough)
    {
        if (underline && strikethrough) return "line-through underline";
        if (underline) return "underline";
        if (strikethrough) return "line-through";
        return "none";
    }
}
