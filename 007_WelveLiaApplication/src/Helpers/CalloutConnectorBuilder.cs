/*
 * Builds one dashed, straight, unlabeled connector for each callout that can be tied to a node,
 * from either domain state or map DTOs. Each builder finds the callout's parent node and skips the
 * callout if there is none. It then picks a handle pair with a nearest-corner search and turns
 * both handle strings into anchors through ConnectorAnchors.FromLegacyHandle. The connector takes
 * the callout's own id as both Id and Target, and results keep the input order. The two handle
 * calculators run the same geometry on different input types.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Application.Helpers;

/// <summary>
/// Builds the invisible connector DTO that anchors a Callout to its parent node.
/// Calculates source/target handles based on geometry.
/// </summary>
public static class CalloutConnectorBuilder
{
    /// <summary>
    /// A CSS custom-property reference passed through as plain text and used for the label fill,
    /// the line colour and the text colour alike.
    /// </summary>
    private const string DefaultColor = "var(--fg-gray-primary)";
    private const string DashedLineStyle = "dashed";

    /// <summary>
    /// Looks up each callout's node linearly with FirstOrDefault, so cost grows with callouts times
    /// nodes. If several nodes share an id, the first one wins. An empty node collection yields an
    /// empty list.
    /// </summary>
    public static List<MapConnectorDto> BuildCalloutConnectors(
        IReadOnlyCollection<CalloutState> callouts,
        IReadOnlyCollection<NodeState> nodes)
    {
        var connectors = new List<MapConnectorDto>();

        foreach (var callout in callouts)
        {
            var node = nodes.FirstOrDefault(n => n.NodeId == callout.NodeId);
            if (node == null) continue;

            // Handles depend on the current positions, so a callout moved to another side of its
            // node gets a different pair.
            var (sourceHandle, targetHandle) = CalculateHandles(callout, node);

            // ZIndex 20 and empty Waypoints and Points leave a bare straight segment between the
            // two anchors.
            var connector = new MapConnectorDto
            {
                Id = callout.CalloutId,
                Source = node.NodeId,
                Target = callout.CalloutId,
                Label = string.Empty,
                Type = "straight",
                MarkerStart = "none",
                MarkerEnd = "none",
                ZIndex = 20,
                LabelStyle = new MapConnectorLabelStyleDto
                {
                    Fill = DefaultColor,
                    FontSize = 14,
                    FontStyle = "normal",
                    FontWeight = 400,
                    TextDecoration = "none",
                },
                Data = new MapConnectorDataDto
                {
                    Color = DefaultColor,
                    LineColor = DefaultColor,
                    FontSize = 14,
                    FontBold = false,
                    FontItalic = false,
                    FontUnderline = false,
                    FontStrikethrough = false,
                    LabelPosition = 0,
                    LineStyle = DashedLineStyle,
                    MarkerStart = "none",
                    MarkerEnd = "none",
                    MarkerMiddle = "none",
                    IsCalloutEdge = true,
                    SourceAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(sourceHandle),
                    TargetAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(targetHandle),
                    Waypoints = new(),
                    Points = new(),
                },
            };

            connectors.Add(connector);
        }

        return connectors;
    }

    /// <summary>
    /// Here the parent link is a string in callout.Data.CalloutParentId, not a typed id.
    /// </summary>
    public static List<MapConnectorDto> BuildCalloutConnectorsFromDto(
        IReadOnlyCollection<MapCalloutDto> callouts,
        IReadOnlyCollection<MapNodeDto> nodes)
    {
        var connectors = new List<MapConnectorDto>();

        foreach (var callout in callouts)
        {
            // A null Data, a null parent id or text that is not a Guid (for example "abc") drops
            // the callout.
            if (callout.Data?.CalloutParentId == null || !Guid.TryParse(callout.Data.CalloutParentId, out var nodeId))
                continue;

            var node = nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node == null) continue;

            var (sourceHandle, targetHandle) = CalculateHandlesFromDto(callout, node);

            // Source is the parsed Guid, which is known to match an existing node's Id.
            var connector = new MapConnectorDto
            {
                Id = callout.Id,
                Source = nodeId,
                Target = callout.Id,
                Label = string.Empty,
                Type = "straight",
                MarkerStart = "none",
                MarkerEnd = "none",
                ZIndex = 20,
                LabelStyle = new MapConnectorLabelStyleDto
                {
                    Fill = DefaultColor,
                    FontSize = 14,
                    FontStyle = "normal",
                    FontWeight = 400,
                    TextDecoration = "none",
                },
                Data = new MapConnectorDataDto
                {
                    Color = DefaultColor,
                    LineColor = DefaultColor,
                    FontSize = 14,
                    FontBold = false,
                    FontItalic = false,
                    FontUnderline = false,
                    FontStrikethrough = false,
                    LabelPosition = 0,
                    LineStyle = DashedLineStyle,
                    MarkerStart = "none",
                    MarkerEnd = "none",
                    MarkerMiddle = "none",
                    IsCalloutEdge = true,
                    SourceAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(sourceHandle),
                    TargetAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(targetHandle),
                    Waypoints = new(),
                    Points = new(),
                },
            };

            connectors.Add(connector);
        }

        return connectors;
    }

    /// <summary>
    /// Uses the node's Position as its top-left corner and adds Width and Height to get the other
    /// three corners. It returns the handle pair of the corner closest to the callout's position by
    /// Euclidean distance.
    /// </summary>
    private static (string sourceHandle, string targetHandle) CalculateHandlesFromDto(
        MapCalloutDto callout,
        MapNodeDto node)
    {
        var calloutX = callout.Position.X;
        var calloutY = callout.Position.Y;
        var nodeX = node.Position.X;
        var nodeY = node.Position.Y;
        var nodeWidth = node.Width;
        var nodeHeight = node.Height;

        var candidates = new[]
        {
            (nodeX, nodeY, source: "10", target: "1"),
            (nodeX + nodeWidth, nodeY, source: "11", target: "0"),
            (nodeX, nodeY + nodeHeight, source: "12", target: "1"),
            (nodeX + nodeWidth, nodeY + nodeHeight, source: "13", target: "0"),
        };

        // The "0"/"0" defaults come back only if no distance is below double.MaxValue, as with NaN
        // results.
        double minDist = double.MaxValue;
        string bestSource = "0";
        string bestTarget = "0";

        foreach (var candidate in candidates)
        {
            var dist = Math.Sqrt(
                Math.Pow(calloutX - candidate.Item1, 2) +
                Math.Pow(calloutY - candidate.Item2, 2));

            // The strict < keeps the earlier candidate on a tie, in the order top-left, top-right,
            // bottom-left, bottom-right.
            if (dist < minDist)
            {
                minDist = dist;
                bestSource = candidate.source;
                bestTarget = candidate.target;
            }
        }

        return (bestSource, bestTarget);
    }

    /// <summary>
    /// Works the same as CalculateHandlesFromDto but reads flat X/Y fields. For example, a node at
    /// (0,0) of size 100×50 and a callout at (120,-10) give corner distances of about 120.4, 22.4,
    /// 134.2 and 63.2. The top-right pair "11"/"0" is returned.
    /// </summary>
    private static (string sourceHandle, string targetHandle) CalculateHandles(
        CalloutState callout,
        NodeState node)
    {
        var calloutX = callout.X;
        var calloutY = callout.Y;
        var nodeX = node.X;
        var nodeY = node.Y;
        var nodeWidth = node.Width;
        var nodeHeight = node.Height;

        var candidates = new[]
        {
            (nodeX, nodeY, source: "10", target: "1"),
            (nodeX + nodeWidth, nodeY, source: "11", target: "0"),
            (nodeX, nodeY + nodeHeight, source: "12", target: "1"),
            (nodeX + nodeWidth, nodeY + nodeHeight, source: "13", target: "0"),
        };

        double minDist = double.MaxValue;
        string bestSource = "0";
        string bestTarget = "0";

        foreach (var candidate in candidates)
        {
            var dist = Math.Sqrt(
                Math.Pow(calloutX - candidate.Item1, 2) +
                Math.Pow(calloutY - candidate.Item2, 2));

            if (dist < minDist)
            {
                minDist = dist;
                bestSource = candidate.source;
                bestTarget = candidate.target;
            }
        }

        return (bestSource, bestTarget);
    }
}
