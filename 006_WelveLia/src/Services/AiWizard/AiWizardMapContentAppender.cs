using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Adds the nodes and connectors of a generated map's laid-out ImplementationMap to a map
/// aggregate, keeping their ids, geometry and style. Returns how many of each were added.
/// </summary>
internal static class AiWizardMapContentAppender
{
    public static (int Nodes, int Connectors) Append(MapAggregate map, ProcessMapDto processMap, ILogger logger)
    {
        var source = processMap.ImplementationMap!;
        foreach (var node in source.Nodes)
        {
            var style = node.Data?.Styling;
            map.AddNode(node.Id, node.Position.X, node.Position.Y, node.Width, node.Height, node.Type,
                groupId: node.Data?.GroupId, label: node.Data?.Label, textColor: style?.TextColor,
                fillColor: style?.FillColor, borderDashed: style?.BorderDashed, borderColor: style?.BorderColor,
                fontSize: style?.FontSize, fontBold: style?.FontBold, fontItalic: style?.FontItalic,
                fontUnderline: style?.FontUnderline, fontStrikethrough: style?.FontStrikethrough,
                markers: node.Data?.Markers, labelPlacement: node.Data?.LabelPlacement);
        }

        foreach (var connector in source.Connectors)
        {
            var data = connector.Data;
            map.AddConnector(connector.Id, connector.Source, connector.Target,
                data.ConnectionType ?? ConnectionType.Default, data.SourceAnchor, data.TargetAnchor,
                label: connector.Label,
                waypoints: data.Waypoints?.Select(w => new ConnectorWaypoint(w.X, w.Y, (byte)w.Index)).ToList(),
                markers: data.Markers, color: data.Color, fontSize: data.FontSize, fontBold: data.FontBold,
                fontItalic: data.FontItalic, fontUnderline: data.FontUnderline,
                fontStrikethrough: data.FontStrikethrough, labelPosition: data.LabelPosition,
                edgeType: data.EdgeType, labelBackgroundColor: data.LabelBackgroundColor,
                labelBorderColor: data.LabelBorderColor, labelBorderVisible: data.LabelBorderVisible,
                lineColor: data.LineColor);
        }

        logger.LogDebug("AI wizard: map {Name} appended, {Nodes} nodes, {Connectors} connectors",
            processMap.Name, source.Nodes.Count, source.Connectors.Count);
        return (source.Nodes.Count, source.Connectors.Count);
    }
}
