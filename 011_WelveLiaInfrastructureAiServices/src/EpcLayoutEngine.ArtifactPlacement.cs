using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public partial class EpcLayoutEngine
{
    /// <summary>
    /// Places artifacts vertically bound to their anchor functions.
    /// - Groups artifacts by anchor
    /// - Orders by incoming/outgoing direction
    /// - Centers them vertically around anchor
    /// </summary>
    private void PlaceArtifactsVertically(GraphComponent component)
    {
        // Identify all artifacts and the side they belong to
        var artifactsWithSide = component.Nodes
            .Where(n => ArtifactTypes.Contains(n.BpmnElementType))
            .ToList()
            .Select(a =>
            {
                // A null anchor forces IsLeft to false, so orphans never reach the side check and
                // are split off below.
                var anchor = FindArtifactAnchor(a, component);
                return new
                {
                    Artifact = a,
                    Anchor = anchor,
                    IsLeft = anchor != null && ShouldPlaceArtifactLeft(a, anchor)
                };
            })
            .ToList();

        // Group orphaned artifacts (no anchor)
        var orphanedArtifacts = artifactsWithSide
            .Where(x => x.Anchor == null)
            .Select(x => x.Artifact)
            .ToList();

        // Group by anchor for anchored artifacts
        var anchoredArtifacts = artifactsWithSide
            .Where(x => x.Anchor != null)
            .GroupBy(x => new { x.Anchor!.Id, x.IsLeft })
            .ToList();

        // Groups are keyed on anchor id and side, so an anchor with artifacts on both sides gets
        // two stacks, each centred on its own.
        foreach (var group in anchoredArtifacts)
        {
            // GroupBy yields only non-empty groups and these were filtered to non-null anchors, so
            // First() and the ! hold.
            var anchor = group.First().Anchor!;

            // Right side: sort artifacts based on edge direction
            // Priority 1: Incoming arrow artifacts (closest to anchor)
            // Priority 2: Line artifacts and special ones (RISK/LOCATION)
            // Priority 3: Outgoing arrow artifacts (furthest from anchor)
            // Left side: sort by label
            var sorted = !group.Key.IsLeft
                ? SortArtifactsByEdgeDirection(group.Select(x => x.Artifact).ToList(), anchor).ToList()
                : group.Select(x => x.Artifact)
                    .OrderBy(a => a.Label)
                    .ToList();

            // Calculate total height and center position
            float totalHeight = sorted.Sum(a => a.Height) + (sorted.Count - 1) * _config.ArtifactGapY;

            // Center vertically around anchor
            double anchorCenterY = anchor.Y + anchor.Height / 2f;
            // For example, an anchor at Y=100 with height 80 has centre 140; artifacts of height
            // 40 and 60 with gap 20 total 120, so the stack starts at 80.
            double startY = anchorCenterY - totalHeight / 2f;

            // Place each artifact
            foreach (var artifact in sorted)
            {
                // A stack taller than the anchor starts above it, and startY can go negative.
                artifact.Y = startY;
                startY += artifact.Height + _config.ArtifactGapY;

                _logger?.LogDebug("Placed artifact {ArtifactLabel} at Y={Y:F2} (anchor: {AnchorLabel}, side: {Side})",
                    artifact.Label, artifact.Y, anchor.Label, group.Key.IsLeft ? "left" : "right");
            }
        }

        // Log orphaned artifacts count (they'll be placed as isolated nodes)
        if (orphanedArtifacts.Any())
        {
            _logger?.LogWarning("Found {Count} artifacts without anchor function - will be placed as isolated nodes", orphanedArtifacts.Count);
            foreach (var artifact in orphanedArtifacts)
            {
                // Both coordinates at zero are read as never placed, the same test
                // PlaceIsolatedNodes applies; here it is only logged.
                if (artifact.Y == 0 && artifact.X == 0)
                {
                    _logger?.LogDebug("Artifact {Label} has no anchor and no position - marking for isolated placement", artifact.Label);
                }
            }
        }
    }

    /// <summary>
    /// Sorts artifacts by edge direction:
    /// - Priority 1: Incoming arrows (closest to anchor)
    /// - Priority 2: Line style or RISK/LOCATION types
    /// - Priority 3: Outgoing arrows (furthest from anchor)
    /// </summary>
    private List<LayoutNode> SortArtifactsByEdgeDirection(List<LayoutNode> artifacts, LayoutNode anchor)
    {
        // Sort artifacts based on their edge connection to the anchor
        var sorted = artifacts.Select(artifact => new
        {
            Artifact = artifact,
            Priority = GetArtifactPriority(artifact, anchor)
        })
        .OrderBy(x => x.Priority)
        .ThenBy(x => x.Artifact.Label) // Stable sort by label
        .Select(x => x.Artifact)
        .ToList();

        return sorted;
    }

    /// <summary>
    /// Determines artifact priority based on edge marker types:
    /// - Priority 1: Edge to anchor with arrow markerEnd, closest to anchor
    /// - Priority 2: Line style edge or RISK/LOCATION types
    /// - Priority 3: Edge from anchor with arrow markerEnd, furthest from anchor
    /// </summary>
    private int GetArtifactPriority(LayoutNode artifact, LayoutNode anchor)
    {
        var artifactType = artifact.BpmnElementType.ToLowerInvariant();

        // Find edges connecting artifact to anchor
        var outgoingToAnchor = artifact.OutgoingEdges
            .FirstOrDefault(e => e.Target == anchor);
        // Only the first edge in each direction is read; further edges between the same pair are
        // ignored.
        var incomingFromAnchor = artifact.IncomingEdges
            .FirstOrDefault(e => e.Source == anchor);

        // Get marker types
        var outgoingMarkerEnd = outgoingToAnchor?.Properties.TryGetValue("markerEnd", out var me) == true
            ? me as string ?? "" : "";
        // No edge, a missing key or a non-string value all give an empty string, so the marker
        // tests below fail instead of throwing.
        var outgoingMarkerStart = outgoingToAnchor?.Properties.TryGetValue("markerStart", out var ms) == true
            ? ms as string ?? "" : "";
        var incomingMarkerEnd = incomingFromAnchor?.Properties.TryGetValue("markerEnd", out var ime) == true
            ? ime as string ?? "" : "";
        var incomingMarkerStart = incomingFromAnchor?.Properties.TryGetValue("markerStart", out var ims) == true
            ? ims as string ?? "" : "";

        // Priority 1: Incoming arrow artifacts (markerEnd = "arrow")
        if (outgoingToAnchor != null && (outgoingMarkerEnd.Contains("arrow") || outgoingMarkerEnd == "arrowclosed"))
        {
            // This is checked before the type test, so a risk or location with an arrow into the
            // anchor still ranks 1.
            _logger?.LogDebug("Artifact {Label} → {Anchor}: Priority 1 (incoming to anchor)", artifact.Label, anchor.Label);
            return 1;
        }

        // Priority 2: Line style or RISK/LOCATION (special handling)
        if (artifactType == "risk" || artifactType == "location" ||
            (outgoingMarkerEnd == "line" && outgoingMarkerStart == "line") ||
            (incomingMarkerEnd == "line" && incomingMarkerStart == "line"))
        {
            // This is checked before the outgoing test, so a risk or location fed by an arrow from
            // the anchor stays at 2.
            _logger?.LogDebug("Artifact {Label}: Priority 2 (line-line or RISK/LOCATION)", artifact.Label);
            return 2;
        }

        // Priority 3: Outgoing arrow artifacts (markerEnd = "arrow" on edge from anchor)
        if (incomingFromAnchor != null && (incomingMarkerEnd.Contains("arrow") || incomingMarkerEnd == "arrowclosed"))
        {
            _logger?.LogDebug("{Anchor} → Artifact {Label}: Priority 3 (outgoing from anchor)", anchor.Label, artifact.Label);
            // Anything unmatched, including an artifact with no edge to its anchor, falls back to
            // 2 and sits between the arrow groups.
            return 3;
        }

        // Default: middle priority
        return 2;
    }

    /// <summary>
    /// Places isolated nodes (no incoming or outgoing edges) in a row at the given Y position.
    /// Also places artifacts that were not anchored to functions.
    /// </summary>
    private void PlaceIsolatedNodes(GraphComponent component, float currentY)
    {
        // Find isolated nodes (no edges)
        var isolatedNodes = component.Nodes
            .Where(n => n.IncomingEdges.Count == 0 && n.OutgoingEdges.Count == 0 && n.Layer < 0)
            .ToList();

        // Find unplaced artifacts (no position and no layer)
        var unplacedArtifacts = component.Nodes
            .Where(n => n.X == 0 && n.Y == 0 && !isolatedNodes.Contains(n) && ArtifactTypes.Contains(n.BpmnElementType) && n.Layer < 0)
            .ToList();

        var allToPlace = isolatedNodes.Concat(unplacedArtifacts).Distinct().ToList();

        // With nothing to place, no node is touched.
        if (!allToPlace.Any())
            return;

        _logger?.LogDebug("Placing {IsolatedCount} isolated nodes and {UnplacedCount} unplaced artifacts",
            isolatedNodes.Count, unplacedArtifacts.Count);

        var colX = 0f;
        // The row starts at X=0 in label order. With widths 100 and 60 and NodeGapX 40, the nodes
        // land at X=0 and X=140.
        foreach (var node in allToPlace.OrderBy(n => n.Label))
        {
            node.X = colX;
            node.Y = currentY;

            // Both sets were filtered on Layer < 0, so this always sets 0, and a later call skips
            // these nodes.
            if (node.Layer < 0)
                node.Layer = 0;

            _logger?.LogDebug("Placed isolated/unplaced node {Label} at ({X:F2}, {Y:F2})",
                node.Label, node.X, node.Y);

            colX += node.Width + _config.NodeGapX;
        }
    }
}
