/*
 * Splits each non-dummy artifact that links to two or more distinct anchor nodes into one copy per
 * anchor, then drops the original. Apply picks the artifacts, GroupIncidentEdgesByAnchor buckets
 * their edges by the node at the far end, CloneArtifactInto makes one copy per bucket in that
 * anchor's group, and CloneEdge redraws each bucketed edge against that copy. All work goes
 * through the shared normalization context.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

/// <summary>
/// Duplicates each artifact that is connected to two or more anchors into one copy per anchor,
/// placed in the anchor's group and connected only to that anchor, and removes the original artifact.
/// </summary>
public sealed class DuplicateSharedArtifactsRule : IBpmnNormalizationRule
{
    public string Name => "DuplicateSharedArtifacts";

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        var graph = context.Graph;

        // The artifact list is copied up front, so the clones added and originals removed in this
        // loop are not walked by it.
        foreach (var artifact in graph.Nodes.Where(node => node.IsArtifact && !node.IsDummy).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var incidentEdgesPerAnchor = GroupIncidentEdgesByAnchor(artifact);
            // An artifact whose edges reach fewer than two usable anchors is left alone. For
            // example, a note joined to task A by two edges and to task B by one yields two
            // clones, and A's clone gets both of A's edges.
            if (incidentEdgesPerAnchor.Count < 2)
            {
                continue;
            }

            foreach (var (anchor, edges) in incidentEdgesPerAnchor)
            {
                var clone = CloneArtifactInto(context, artifact, anchor);

                foreach (var edge in edges)
                {
                    // Keeps each edge's direction: the clone takes the artifact's end, and the
                    // other end stays as it was.
                    var anchoredToSource = edge.Source.Id == artifact.Id;
                    var source = anchoredToSource ? clone : edge.Source;
                    var target = anchoredToSource ? edge.Target : clone;
                    CloneEdge(graph, edge, source, target);
                }
            }

            context.Log($"Duplicated shared artifact '{artifact.Label}' across {incidentEdgesPerAnchor.Count} anchors");
            // Removal comes last because the edges cloned above still point at the original
            // artifact.
            context.RemoveNode(artifact);
        }
    }

    private static Dictionary<LayoutNode, List<LayoutEdge>> GroupIncidentEdgesByAnchor(LayoutNode artifact)
    {
        var grouped = new Dictionary<LayoutNode, List<LayoutEdge>>();

        // An edge that shows up in both the incoming and outgoing lists is counted only once.
        foreach (var edge in artifact.IncomingEdges.Concat(artifact.OutgoingEdges).Distinct())
        {
            var anchor = edge.Source.Id == artifact.Id ? edge.Target : edge.Source;
            // Ends that are dummies or other artifacts, including self-loops, are not anchors and
            // add no copy.
            if (anchor.IsDummy || anchor.IsArtifact)
            {
                continue;
            }

            if (!grouped.TryGetValue(anchor, out var edges))
            {
                grouped[anchor] = edges = new List<LayoutEdge>();
            }

            edges.Add(edge);
        }

        return grouped;
    }

    private static LayoutNode CloneArtifactInto(BpmnNormalizationContext context, LayoutNode artifact, LayoutNode anchor)
    {
        // The anchor's group wins, and the artifact's own group is the fallback.
        var groupId = !string.IsNullOrEmpty(anchor.GroupId) ? anchor.GroupId : artifact.GroupId;
        var clone = new LayoutNode
        {
            Id = Guid.NewGuid().ToString(),
            Label = artifact.Label,
            Type = artifact.Type,
            BpmnElementType = artifact.BpmnElementType,
            Width = artifact.Width,
            Height = artifact.Height,
            GroupId = groupId,
            Properties = new Dictionary<string, object>(artifact.Properties)
        };

        context.Graph.AddNode(clone);

        // If no node has the group id, the clone keeps that GroupId but gets no parent.
        var group = string.IsNullOrEmpty(groupId) ? null : context.Graph.Nodes.FirstOrDefault(node => node.Id == groupId);
        if (group != null)
        {
            clone.ParentNode = group;
            group.Children.Add(clone);
        }

        return clone;
    }

    private static void CloneEdge(LayoutGraph graph, LayoutEdge original, LayoutNode source, LayoutNode target)
    {
        graph.AddEdge(new LayoutEdge
        {
            Id = Guid.NewGuid().ToString(),
            Source = source,
            Target = target,
            Type = original.Type,
            Label = original.Label,
            Properties = new Dictionary<string, object>(original.Properties)
        });
    }
}
