/*
 * Moves data between a compiled map, the layout engine's map and the preview DTOs. ToProcessMap
 * turns the root's direct children and connectors into a flat DTO with string ids. ToCompiled
 * takes an already laid-out map, runs vertical overlap resolution, and rebuilds the nodes with
 * their corrected Y. It drops the stored route points of any connector that touches a node that
 * moved. ToPreview then copies the compiled nodes and connectors into preview records and converts
 * the string handles into relative anchor coordinates, so the usual path is layout map to
 * ToCompiled to ToPreview.
 */
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.TaskMining.Export;

namespace WelveLia.Services.TaskMining;

/// <summary>Преобразования между <see cref="CompiledMap"/>, картой слоя компоновки и DTO предпросмотра.</summary>
public static class BpmnLayoutAdapter
{
    /// <summary>
    /// Only the first level of children and connectors is copied. Every connection gets type
    /// "normal", and the notation is always "bpmn".
    /// </summary>
    public static ProcessMapDto ToProcessMap(CompiledMap rootNode, string name) => new()
    {
        Id = rootNode.Id.ToString(),
        Name = name,
        Notation = "bpmn",
        Steps = rootNode.Children.Select(child => new ProcessStepDto { Id = child.Id.ToString(), Name = child.Text, Type = child.Type }).ToList(),
        Connections = rootNode.Connectors.Select(connector => new ProcessConnectionDto
        {
            Id = connector.Id.ToString(),
            FromStepId = connector.BeginNodeId.ToString(),
            ToStepId = connector.EndNodeId.ToString(),
            Type = "normal",
        }).ToList(),
    };

    public static (IReadOnlyList<CompiledNode> Nodes, IReadOnlyList<CompiledConnector> Connectors) ToCompiled(MapDto layoutedMap)
    {
        var boxes = layoutedMap.Nodes
            .Select(node => new LayoutBox(node.Position.X, node.Position.Y, node.Width, node.Height))
            .ToList();
        // The result is read by position in step with layoutedMap.Nodes, so its i-th value is
        // taken as the new top Y of the i-th node.
        var resolvedTopYs = LayoutOverlapResolver.ResolveVerticalOverlaps(boxes, 24d);

        var movedNodeIds = new HashSet<Guid>();
        var nodes = new List<CompiledNode>(layoutedMap.Nodes.Count);
        for (var index = 0; index < layoutedMap.Nodes.Count; index++)
        {
            var node = layoutedMap.Nodes[index];
            // A change of up to 0.5 counts as no move, so float noise keeps the route points. For
            // example, Y 100 resolved to 100.3 stays unmoved, while 100 resolved to 130 marks the
            // node as moved.
            if (Math.Abs(resolvedTopYs[index] - node.Position.Y) > 0.5)
            {
                movedNodeIds.Add(node.Id);
            }

            // Only Y takes the resolved value. X, the size, the label and the style come from the
            // layout node unchanged, and a missing Data or Style gives null fields.
            nodes.Add(new CompiledNode(
                node.Id,
                node.Type,
                node.Data?.Label,
                node.Position.X,
                resolvedTopYs[index],
                node.Width,
                node.Height,
                node.Style?.FillColor,
                node.Style?.BorderColor,
                node.Style?.TextColor,
                node.Style?.FontSize,
                node.Style?.BorderDashed));
        }

        // Точки маршрута сохраняются, только если ни один конец соединения не сдвинулся по Y
        // при устранении наложений; иначе они устарели.
        var connectors = layoutedMap.Connectors.Select(connector =>
        {
            // A connector whose source or target id is not among the layout nodes counts as
            // unmoved at that end.
            var useExistingWaypoints = !movedNodeIds.Contains(connector.Source) && !movedNodeIds.Contains(connector.Target);
            var waypoints = useExistingWaypoints
                ? (IReadOnlyList<WelveLia.Domain.ProcessModeling.Aggregates.ConnectorWaypoint>)(connector.Data?.Points ?? [])
                    .Select(point => new WelveLia.Domain.ProcessModeling.Aggregates.ConnectorWaypoint(point.X, point.Y, (byte)point.Index)).ToList()
                : Array.Empty<WelveLia.Domain.ProcessModeling.Aggregates.ConnectorWaypoint>();

            return new CompiledConnector(
                connector.Id,
                connector.Source,
                connector.Target,
                connector.SourceHandle ?? string.Empty,
                connector.TargetHandle ?? string.Empty,
                waypoints);
        }).ToList();

        return (nodes, connectors);
    }

    public static CompiledMapPreviewDto ToPreview(IReadOnlyList<CompiledNode> nodes, IReadOnlyList<CompiledConnector> connectors) => new(
        nodes.Select(node => new PreviewNodeDto(node.Id, node.Type, node.Label, node.X, node.Y, node.Width, node.Height, node.FillColor, node.BorderColor, node.TextColor, node.FontSize, node.BorderDashed)).ToList(),
        connectors.Select(connector => new PreviewConnectorDto(
            connector.Id,
            connector.FromNodeId,
            connector.ToNodeId,
            ToPreviewAnchor(connector.SourceHandle),
            ToPreviewAnchor(connector.TargetHandle),
            connector.Waypoints.Select(waypoint => new PreviewPointDto(waypoint.X, waypoint.Y, waypoint.Index)).ToList())).ToList());

    private static PreviewAnchorDto ToPreviewAnchor(string? handle)
    {
        // Only the relative X and Y of the anchor derived from the handle string reach the
        // preview.
        var anchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(handle);
        return new PreviewAnchorDto(anchor.RelX, anchor.RelY);
    }
}
