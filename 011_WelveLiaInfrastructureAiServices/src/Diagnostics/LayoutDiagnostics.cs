/*
 * Takes value copies of a layout graph's nodes and edges at a named phase, derives count, geometry
 * and quality metrics from those copies, and flags warnings and errors from the metrics.
 * CaptureSnapshot is the entry point. It fills the node and edge records first, then runs
 * ComputeMetrics, and only then runs the warning and error detectors, which read values back out
 * of the Metrics dictionary by key and cast them. Compare takes two snapshots, diffs their
 * metrics, nodes and edges by id, and scores the later one. ExportToJson and
 * ExportComparisonReport turn the results into JSON or a fixed-width text report.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Diagnostics;

/// <summary>
/// Comprehensive diagnostics system for Sugiyama layout algorithm.
/// Captures detailed snapshots of graph state at each phase, computes metrics,
/// and enables phase-by-phase comparison to identify issues.
/// </summary>
public class LayoutDiagnostics
{
    /// <summary>
    /// Optional logger supplied through the constructor; it may be null.
    /// </summary>
    private readonly ILogger<LayoutDiagnostics>? _logger;

    public LayoutDiagnostics(ILogger<LayoutDiagnostics>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Capture a complete snapshot of the graph state at a specific phase.
    /// </summary>
    public GraphSnapshot CaptureSnapshot(LayoutGraph graph, string phase)
    {
        // Timestamp is UTC. TotalNodes and TotalEdges are read from the live graph collections,
        // while counts such as DummyNodes are later derived from the copied lists filled below.
        var snapshot = new GraphSnapshot
        {
            Timestamp = DateTime.UtcNow,
            Phase = phase,
            TotalNodes = graph.Nodes.Count,
            TotalEdges = graph.Edges.Count
        };

        // Capture nodes
        foreach (var node in graph.Nodes)
        {
            // Each node is flattened into plain values: the type enum becomes its string name and
            // the edge lists shrink to counts, so later changes to the graph do not alter the
            // snapshot's numbers.
            snapshot.Nodes.Add(new NodeSnapshot
            {
                Id = node.Id,
                Type = node.Type.ToString(),
                BpmnElementType = node.BpmnElementType,
                Label = node.Label,
                X = node.X,
                Y = node.Y,
                Width = node.Width,
                Height = node.Height,
                Layer = node.Layer,
                PositionInLayer = node.PositionInLayer,
                IsDummy = node.IsDummy,
                IncomingCount = node.IncomingEdges.Count,
                OutgoingCount = node.OutgoingEdges.Count,
                GroupId = node.GroupId,
                PoolId = node.PoolId,
                LaneId = node.LaneId
            });
        }

        // Capture edges
        foreach (var edge in graph.Edges)
        {
            // A missing source or target is recorded as the literal string NULL. DetectErrors
            // counts edges by that string, and EstimateEdgeCrossings drops them because no node
            // lookup matches it, unless a node actually carries that id.
            snapshot.Edges.Add(new EdgeSnapshot
            {
                Id = edge.Id,
                SourceId = edge.Source?.Id ?? "NULL",
                TargetId = edge.Target?.Id ?? "NULL",
                Type = edge.Type.ToString(),
                IsFeedback = edge.IsFeedback,
                IsLongSpan = edge.IsLongSpan,
                RoutingPointsCount = edge.RoutingPoints.Count,
                Length = edge.Length,
                BendCount = edge.BendCount,
                Label = edge.Label
            });
        }

        // Calculate metrics
        snapshot.Metrics = ComputeMetrics(graph, snapshot);

        // Detect potential issues
        snapshot.Warnings = DetectWarnings(graph, snapshot);
        // Both detectors read entries such as NodeOverlaps and EdgeCrossings out of
        // snapshot.Metrics and cast them, so they must run after Metrics is assigned; before that
        // the dictionary is empty and its indexer would throw.
        snapshot.Errors = DetectErrors(graph, snapshot);

        return snapshot;
    }

    /// <summary>
    /// Compute comprehensive metrics for a graph snapshot.
    /// </summary>
    private Dictionary<string, object> ComputeMetrics(LayoutGraph graph, GraphSnapshot snapshot)
    {
        // Values are boxed with their natural types: int counts, double lengths and coordinates,
        // and nested dictionaries for the distributions. DetectWarnings, CalculateQualityScore and
        // CompareMetrics rely on those exact runtime types when they unbox or pattern-match.
        var metrics = new Dictionary<string, object>();

        // Basic counts
        metrics["TotalNodes"] = snapshot.TotalNodes;
        metrics["TotalEdges"] = snapshot.TotalEdges;
        // Dummy and real counts partition the copied node list, so DummyNodes plus RealNodes
        // always equals its size.
        metrics["DummyNodes"] = snapshot.Nodes.Count(n => n.IsDummy);
        metrics["RealNodes"] = snapshot.Nodes.Count(n => !n.IsDummy);

        // Node types distribution
        var nodesByType = snapshot.Nodes
            .Where(n => !n.IsDummy)
            .GroupBy(n => n.BpmnElementType)
            .ToDictionary(g => g.Key, g => g.Count());
        // Real nodes that share a BpmnElementType share one entry. CompareMetrics treats this
        // nested dictionary as non-numeric and marks it only as Changed.
        metrics["NodesByType"] = nodesByType;

        // Layer distribution
        var layerDistribution = snapshot.Nodes
            .Where(n => !n.IsDummy && n.Layer >= 0)
            .GroupBy(n => n.Layer)
            .OrderBy(g => g.Key)
            .ToDictionary(g => $"Layer_{g.Key}", g => g.Count());
        // Nodes with a negative layer are left out, so TotalLayers counts only distinct assigned
        // layers. For example, real nodes on layers 0, 0, 2 and -1 give Layer_0=2, Layer_2=1 and
        // TotalLayers=2; the empty layer 1 is not counted.
        metrics["NodesByLayer"] = layerDistribution;
        metrics["TotalLayers"] = layerDistribution.Count;

        // Edge metrics
        metrics["FeedbackEdges"] = snapshot.Edges.Count(e => e.IsFeedback);
        metrics["LongSpanEdges"] = snapshot.Edges.Count(e => e.IsLongSpan);
        // Sums over an empty edge list are 0, so the bends check in DetectWarnings cannot reach
        // its per-edge division without edges.
        metrics["TotalRoutingPoints"] = snapshot.Edges.Sum(e => e.RoutingPointsCount);
        metrics["TotalBends"] = snapshot.Edges.Sum(e => e.BendCount);
        metrics["TotalEdgeLength"] = snapshot.Edges.Sum(e => e.Length);
        // Average would throw on an empty sequence, so zero edges yield 0. The conditional's type
        // is double, so the stored 0 is a double and the (double) casts elsewhere still succeed.
        metrics["AverageEdgeLength"] = snapshot.Edges.Count > 0 ? snapshot.Edges.Average(e => e.Length) : 0;

        // Connectivity metrics
        metrics["NodesWithoutIncoming"] = snapshot.Nodes.Count(n => !n.IsDummy && n.IncomingCount == 0);
        metrics["NodesWithoutOutgoing"] = snapshot.Nodes.Count(n => !n.IsDummy && n.OutgoingCount == 0);
        // A node with no edges at all is counted here and in both of the counts above.
        metrics["IsolatedNodes"] = snapshot.Nodes.Count(n => !n.IsDummy && n.IncomingCount == 0 && n.OutgoingCount == 0);

        // Bounding box
        if (snapshot.Nodes.Any(n => !n.IsDummy))
        {
            // Bounds cover each real node's full box, with the right and bottom edges found by
            // adding Width and Height. With no real nodes these keys are absent, and
            // CompareMetrics then reports them as Changed with a null on that side.
            var realNodes = snapshot.Nodes.Where(n => !n.IsDummy).ToList();
            metrics["MinX"] = realNodes.Min(n => n.X);
            metrics["MaxX"] = realNodes.Max(n => n.X + n.Width);
            metrics["MinY"] = realNodes.Min(n => n.Y);
            metrics["MaxY"] = realNodes.Max(n => n.Y + n.Height);
            // Unboxing as double works because X plus a float Width promotes to double. For
            // example, nodes at X 10 with width 100 and X 200 with width 60 give MinX 10, MaxX 260
            // and TotalWidth 250.
            metrics["TotalWidth"] = (double)metrics["MaxX"] - (double)metrics["MinX"];
            metrics["TotalHeight"] = (double)metrics["MaxY"] - (double)metrics["MinY"];
        }

        // Overlap detection
        metrics["NodeOverlaps"] = CountNodeOverlaps(snapshot.Nodes);

        // Crossing detection
        metrics["EdgeCrossings"] = EstimateEdgeCrossings(snapshot);

        return metrics;
    }

    /// <summary>
    /// Count overlaps between nodes.
    /// </summary>
    private int CountNodeOverlaps(List<NodeSnapshot> nodes)
    {
        int overlaps = 0;
        // Every unordered pair of real nodes is checked once (i < j), so the cost grows
        // quadratically with node count; dummy nodes are ignored.
        var realNodes = nodes.Where(n => !n.IsDummy).ToList();

        for (int i = 0; i < realNodes.Count; i++)
        {
            for (int j = i + 1; j < realNodes.Count; j++)
            {
                var n1 = realNodes[i];
                var n2 = realNodes[j];

                // Boxes that only touch are not overlaps because the tests use <=; for example, a
                // node at X 0 with width 50 and one at X 50 do not overlap on X. A pair counts
                // only when both axes overlap.
                bool overlapsX = !(n1.X + n1.Width <= n2.X || n2.X + n2.Width <= n1.X);
                bool overlapsY = !(n1.Y + n1.Height <= n2.Y || n2.Y + n2.Height <= n1.Y);

                if (overlapsX && overlapsY)
                    overlaps++;
            }
        }

        return overlaps;
    }

    /// <summary>
    /// Estimate number of edge crossings (simple heuristic).
    /// </summary>
    private int EstimateEdgeCrossings(GraphSnapshot snapshot)
    {
        // Counts pairs of edges whose endpoints swap relative order between the same source layer
        // and the same target layer, ignoring coordinates and routing points. Each endpoint is
        // found by a linear scan of the node list, and edges whose ids match no node are dropped
        // before grouping by source layer.
        int crossings = 0;

        // Simple heuristic: check if edges in same layer cross
        var edgesByLayer = snapshot.Edges
            .Select(e => new
            {
                Edge = e,
                SourceNode = snapshot.Nodes.FirstOrDefault(n => n.Id == e.SourceId),
                TargetNode = snapshot.Nodes.FirstOrDefault(n => n.Id == e.TargetId)
            })
            .Where(x => x.SourceNode != null && x.TargetNode != null)
            .GroupBy(x => x.SourceNode!.Layer)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Pairs are formed only inside one source-layer group, so edges leaving different layers
        // are never compared.
        foreach (var layerGroup in edgesByLayer.Values)
        {
            for (int i = 0; i < layerGroup.Count; i++)
            {
                for (int j = i + 1; j < layerGroup.Count; j++)
                {
                    var e1 = layerGroup[i];
                    var e2 = layerGroup[j];

                    // EdgesIntersect also requires equal target layers. For example, sources at
                    // positions 0 and 1 with targets at 1 and 0 count one crossing, while equal
                    // positions on either side never count.
                    if (EdgesIntersect(e1.SourceNode!, e1.TargetNode!, e2.SourceNode!, e2.TargetNode!))
                        crossings++;
                }
            }
        }

        return crossings;
    }

    /// <summary>
    /// Check if two edges likely intersect based on positions.
    /// </summary>
    private bool EdgesIntersect(NodeSnapshot s1, NodeSnapshot t1, NodeSnapshot s2, NodeSnapshot t2)
    {
        // Simple heuristic: edges cross if their order is reversed
        return s1.Layer == s2.Layer && t1.Layer == t2.Layer &&
               ((s1.PositionInLayer < s2.PositionInLayer && t1.PositionInLayer > t2.PositionInLayer) ||
                (s1.PositionInLayer > s2.PositionInLayer && t1.PositionInLayer < t2.PositionInLayer));
    }

    /// <summary>
    /// Detect warnings in the snapshot.
    /// </summary>
    private List<string> DetectWarnings(LayoutGraph graph, GraphSnapshot snapshot)
    {
        // Each check reads a metric by key, so these keys and their boxed types must stay in step
        // with ComputeMetrics.
        var warnings = new List<string>();

        // Warning: Node overlaps
        int overlaps = (int)snapshot.Metrics["NodeOverlaps"];
        if (overlaps > 0)
            warnings.Add($"Обнаружено {overlaps} перекрытий узлов");

        // Warning: Too many crossings
        int crossings = (int)snapshot.Metrics["EdgeCrossings"];
        // Integer division sets the limit. With 5 edges the limit is 2, so 3 or more estimated
        // crossings warn; with 0 or 1 edge the limit is 0.
        if (crossings > snapshot.TotalEdges / 2)
            warnings.Add($"Большое количество пересечений рёбер: {crossings}");

        // Warning: Isolated nodes
        int isolated = (int)snapshot.Metrics["IsolatedNodes"];
        if (isolated > 0)
            warnings.Add($"Обнаружено {isolated} изолированных узлов");

        // Warning: Very long edges
        double avgLength = (double)snapshot.Metrics["AverageEdgeLength"];
        // 500 is a fixed cutoff in the units of edge Length. With no edges the average is 0 and
        // never warns.
        if (avgLength > 500)
            warnings.Add($"Средняя длина рёбер слишком велика: {avgLength:F2}");

        // Warning: Too many bends
        int bends = (int)snapshot.Metrics["TotalBends"];
        // More than three bends per edge on average triggers the warning. The division in the
        // message is reached only when bends exceed zero, which requires at least one edge.
        if (bends > snapshot.TotalEdges * 3)
            warnings.Add($"Слишком много изгибов рёбер: {bends} (среднее: {(double)bends / snapshot.TotalEdges:F2} на ребро)");

        // Warning: Unassigned layers
        foreach (var node in snapshot.Nodes.Where(n => !n.IsDummy))
        {
            // One warning is added per unlayered real node, so this list grows with the number of
            // such nodes.
            if (node.Layer < 0)
                warnings.Add($"Узел {node.Id} ({node.Label}) не имеет назначенного слоя");
        }

        // Warning: Nodes at origin
        int atOrigin = snapshot.Nodes.Count(n => !n.IsDummy && n.X == 0 && n.Y == 0);
        // A single node at the origin is tolerated. Two or more real nodes at exactly (0, 0),
        // compared with exact floating-point equality, raise the warning.
        if (atOrigin > 1)
            warnings.Add($"{atOrigin} узлов имеют координаты (0, 0) - возможно, не были размещены");

        return warnings;
    }

    /// <summary>
    /// Detect errors in the snapshot.
    /// </summary>
    private List<string> DetectErrors(LayoutGraph graph, GraphSnapshot snapshot)
    {
        var errors = new List<string>();

        // Error: Edges with NULL source/target
        var nullEdges = snapshot.Edges.Where(e => e.SourceId == "NULL" || e.TargetId == "NULL").ToList();
        if (nullEdges.Any())
            errors.Add($"Обнаружено {nullEdges.Count} рёбер с NULL источником или целью");

        // Error: Too many feedback edges
        var feedbackEdges = snapshot.Edges.Where(e => e.IsFeedback).ToList();
        // Integer division again sets the limit. With 7 edges it is 2, so 3 feedback edges are an
        // error; with fewer than 3 edges it is 0, so any feedback edge is an error.
        if (feedbackEdges.Count > snapshot.TotalEdges / 3)
            errors.Add($"Слишком много feedback edges: {feedbackEdges.Count} из {snapshot.TotalEdges}");

        // Error: Nodes with negative coordinates
        var negativeCoords = snapshot.Nodes.Where(n => !n.IsDummy && (n.X < 0 || n.Y < 0)).ToList();
        if (negativeCoords.Any())
        {
            errors.Add($"{negativeCoords.Count} узлов имеют отрицательные координаты");
            // The summary line carries the full count, while detail lines are limited to the first
            // five offenders.
            foreach (var node in negativeCoords.Take(5))
                errors.Add($"  - {node.Id} ({node.Label}): X={node.X}, Y={node.Y}");
        }

        return errors;
    }

    /// <summary>
    /// Compare two snapshots and generate a comprehensive comparison report.
    /// </summary>
    public ComparisonReport Compare(GraphSnapshot before, GraphSnapshot after)
    {
        // Only the after snapshot feeds the score and the issue list; before is used only in the
        // diffs. Timestamp marks when the comparison ran, not when either snapshot was captured.
        var report = new ComparisonReport
        {
            BeforePhase = before.Phase,
            AfterPhase = after.Phase,
            Timestamp = DateTime.UtcNow
        };

        // Compare metrics
        report.MetricChanges = CompareMetrics(before.Metrics, after.Metrics);

        // Compare nodes
        report.NodeChanges = CompareNodes(before.Nodes, after.Nodes);

        // Compare edges
        report.EdgeChanges = CompareEdges(before.Edges, after.Edges);

        // Calculate quality score
        report.QualityScore = CalculateQualityScore(after);

        // Identify issues
        report.QualityIssues = IdentifyQualityIssues(after);

        return report;
    }

    /// <summary>
    /// Iterates the union of keys, so a metric present in only one snapshot still appears, with
    /// null on the missing side, and falls to Changed.
    /// </summary>
    private Dictionary<string, MetricChange> CompareMetrics(Dictionary<string, object> before, Dictionary<string, object> after)
    {
        var changes = new Dictionary<string, MetricChange>();

        foreach (var key in before.Keys.Union(after.Keys))
        {
            var beforeVal = before.ContainsKey(key) ? before[key] : null;
            var afterVal = after.ContainsKey(key) ? after[key] : null;

            var change = new MetricChange { Before = beforeVal, After = afterVal };

            // Both sides must box the same numeric type. An int against a double, a null, or a
            // nested dictionary such as NodesByLayer is marked Changed with no percentage.
            if (beforeVal is int beforeInt && afterVal is int afterInt)
            {
                // A zero baseline sets the percentage to 100 instead of dividing. Otherwise, for
                // example, EdgeCrossings 4 → 3 gives -25.
                change.PercentChange = beforeInt == 0 ? 100 : ((double)(afterInt - beforeInt) / beforeInt) * 100;
                change.ChangeType = DetermineChangeType(key, beforeInt, afterInt);
            }
            else if (beforeVal is double beforeDbl && afterVal is double afterDbl)
            {
                // Same rule for doubles; for example, AverageEdgeLength 200.0 → 250.0 gives +25.
                change.PercentChange = beforeDbl == 0 ? 100 : ((afterDbl - beforeDbl) / beforeDbl) * 100;
                change.ChangeType = DetermineChangeType(key, beforeDbl, afterDbl);
            }
            else
            {
                change.ChangeType = "Changed";
            }

            changes[key] = change;
        }

        return changes;
    }

    /// <summary>
    /// Integer metrics arrive here converted to double. Differences under 0.01 count as Unchanged.
    /// For the four listed keys a decrease is Improved; for every other key, including TotalNodes
    /// or DummyNodes, an increase is Improved.
    /// </summary>
    private string DetermineChangeType(string metricKey, double before, double after)
    {
        // Lower is better for these metrics
        string[] lowerIsBetter = { "NodeOverlaps", "EdgeCrossings", "TotalBends", "AverageEdgeLength" };

        if (Math.Abs(after - before) < 0.01) return "Unchanged";

        if (lowerIsBetter.Contains(metricKey))
            return after < before ? "Improved" : "Worsened";
        else
            return after > before ? "Improved" : "Worsened";
    }

    /// <summary>
    /// Nodes are matched by Id. Added and removed counts come from set differences, so duplicate
    /// ids count once, and the first matching before node is used for the field comparison.
    /// </summary>
    private NodeChanges CompareNodes(List<NodeSnapshot> before, List<NodeSnapshot> after)
    {
        var changes = new NodeChanges();

        var beforeIds = before.Select(n => n.Id).ToHashSet();
        var afterIds = after.Select(n => n.Id).ToHashSet();

        changes.NodesAdded = afterIds.Except(beforeIds).Count();
        changes.NodesRemoved = beforeIds.Except(afterIds).Count();

        // Check for position/layer changes
        foreach (var afterNode in after.Where(n => beforeIds.Contains(n.Id)))
        {
            var beforeNode = before.First(n => n.Id == afterNode.Id);
            var nodeChanges = new Dictionary<string, object>();

            // Moves under 0.1 on both axes are ignored; layer and in-layer index are compared
            // exactly.
            if (Math.Abs(afterNode.X - beforeNode.X) > 0.1 || Math.Abs(afterNode.Y - beforeNode.Y) > 0.1)
                nodeChanges["Position"] = $"({beforeNode.X:F1}, {beforeNode.Y:F1}) → ({afterNode.X:F1}, {afterNode.Y:F1})";

            if (afterNode.Layer != beforeNode.Layer)
                nodeChanges["Layer"] = $"{beforeNode.Layer} → {afterNode.Layer}";

            if (afterNode.PositionInLayer != beforeNode.PositionInLayer)
                nodeChanges["PositionInLayer"] = $"{beforeNode.PositionInLayer} → {afterNode.PositionInLayer}";

            // A node enters Details only when at least one field changed, so NodesModified equals
            // the number of node detail entries.
            if (nodeChanges.Any())
            {
                changes.NodesModified++;
                changes.Details.Add(new NodeChange
                {
                    NodeId = afterNode.Id,
                    ChangeType = "Modified",
                    Changes = nodeChanges
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// Edges are matched by Id as nodes are. Only the feedback flag, routing-point count and length
    /// are compared; endpoint ids and type are not.
    /// </summary>
    private EdgeChanges CompareEdges(List<EdgeSnapshot> before, List<EdgeSnapshot> after)
    {
        var changes = new EdgeChanges();

        var beforeIds = before.Select(e => e.Id).ToHashSet();
        var afterIds = after.Select(e => e.Id).ToHashSet();

        changes.EdgesAdded = afterIds.Except(beforeIds).Count();
        changes.EdgesRemoved = beforeIds.Except(afterIds).Count();

        foreach (var afterEdge in after.Where(e => beforeIds.Contains(e.Id)))
        {
            var beforeEdge = before.First(e => e.Id == afterEdge.Id);
            var edgeChanges = new Dictionary<string, object>();

            if (afterEdge.IsFeedback != beforeEdge.IsFeedback)
                edgeChanges["IsFeedback"] = $"{beforeEdge.IsFeedback} → {afterEdge.IsFeedback}";

            if (afterEdge.RoutingPointsCount != beforeEdge.RoutingPointsCount)
                edgeChanges["RoutingPoints"] = $"{beforeEdge.RoutingPointsCount} → {afterEdge.RoutingPointsCount}";

            // Length differences of 10 or less are ignored. For example, 100 → 108 is not
            // recorded, but 100 → 115 is.
            if (Math.Abs(afterEdge.Length - beforeEdge.Length) > 10)
                edgeChanges["Length"] = $"{beforeEdge.Length:F1} → {afterEdge.Length:F1}";

            if (edgeChanges.Any())
            {
                changes.EdgesModified++;
                changes.Details.Add(new EdgeChange
                {
                    EdgeId = afterEdge.Id,
                    ChangeType = "Modified",
                    Changes = edgeChanges
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// For example, 0 overlaps, 3 crossings and 30 bends over 10 edges give 100 - 6 - 3 + 10 = 101,
    /// which clamps to 100. With 2 overlaps instead, the bonus is lost and the score is 100 - 10 -
    /// 6 - 3 = 81.
    /// </summary>
    private double CalculateQualityScore(GraphSnapshot snapshot)
    {
        double score = 100.0;

        // Penalize overlaps
        int overlaps = (int)snapshot.Metrics["NodeOverlaps"];
        score -= overlaps * 5;

        // Penalize crossings
        int crossings = (int)snapshot.Metrics["EdgeCrossings"];
        score -= crossings * 2;

        // Penalize excessive bends
        int bends = (int)snapshot.Metrics["TotalBends"];
        // With no edges the bend average is 0, which avoids division by zero and skips the bend
        // penalty.
        double avgBends = snapshot.TotalEdges > 0 ? (double)bends / snapshot.TotalEdges : 0;
        if (avgBends > 2)
            score -= (avgBends - 2) * 3;

        // Bonus for no overlaps
        if (overlaps == 0)
            score += 10;

        // The no-overlap bonus can push the raw score above 100, and many crossings can push it
        // below 0, so both clamps take effect.
        return Math.Max(0, Math.Min(100, score));
    }

    private List<string> IdentifyQualityIssues(GraphSnapshot snapshot)
    {
        // Warnings come first, then errors, each tagged so both kinds can share one list.
        var issues = new List<string>();

        issues.AddRange(snapshot.Warnings.Select(w => $"[WARNING] {w}"));
        issues.AddRange(snapshot.Errors.Select(e => $"[ERROR] {e}"));

        return issues;
    }

    /// <summary>
    /// Export snapshot to JSON.
    /// </summary>
    public string ExportToJson(GraphSnapshot snapshot, bool indent = true)
    {
        // Only property names are camel-cased. Keys inside the Metrics and Changes dictionaries
        // keep their spelling because no dictionary key policy is set.
        var options = new JsonSerializerOptions
        {
            WriteIndented = indent,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        return JsonSerializer.Serialize(snapshot, options);
    }

    /// <summary>
    /// Export comparison report to human-readable text.
    /// </summary>
    public string ExportComparisonReport(ComparisonReport report)
    {
        // Builds fixed sections in order: header, score, issues (only when any exist), metric
        // changes sorted by key, then node and edge summaries.
        var sb = new System.Text.StringBuilder();

        // Padding "=" to width 80 with '=' yields a rule of 80 equals signs.
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine("LAYOUT COMPARISON REPORT");
        // The timestamp comes from DateTime.UtcNow in Compare but is printed without a zone
        // marker.
        sb.AppendLine($"Generated: {report.Timestamp:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Phases: {report.BeforePhase} → {report.AfterPhase}");
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine();

        // Quality Score
        sb.AppendLine($"QUALITY SCORE: {report.QualityScore:F2}/100");
        sb.AppendLine();

        // Quality Issues
        if (report.QualityIssues.Any())
        {
            sb.AppendLine("QUALITY ISSUES:");
            foreach (var issue in report.QualityIssues)
                sb.AppendLine($"  • {issue}");
            sb.AppendLine();
        }

        // Metric Changes
        sb.AppendLine("METRIC CHANGES:");
        foreach (var change in report.MetricChanges.OrderBy(x => x.Key))
        {
            // Improved maps to a check mark and Worsened to a cross; Unchanged and Changed both
            // map to a circle.
            var indicator = change.Value.ChangeType == "Improved" ? "✓" :
                           change.Value.ChangeType == "Worsened" ? "✗" : "○";

            sb.Append($"  {indicator} {change.Key}: ");

            // Numeric values print directly. Other values, such as the nested distribution
            // dictionaries, are interpolated through ToString and so show their type name.
            if (change.Value.Before is int || change.Value.Before is double)
            {
                sb.Append($"{change.Value.Before} → {change.Value.After}");
                // PercentChange is null unless both sides had the same numeric type. The format
                // shows a sign on non-zero values and a bare 0 for zero, for example +25.0 or
                // -12.5.
                if (change.Value.PercentChange != null)
                    sb.Append($" ({change.Value.PercentChange:+0.0;-0.0;0}%)");
            }
            else
            {
                sb.Append($"{change.Value.Before} → {change.Value.After}");
            }

            sb.AppendLine($" [{change.Value.ChangeType}]");
        }
        sb.AppendLine();

        // Node Changes
        sb.AppendLine("NODE CHANGES:");
        sb.AppendLine($"  Added: {report.NodeChanges.NodesAdded}");
        sb.AppendLine($"  Removed: {report.NodeChanges.NodesRemoved}");
        sb.AppendLine($"  Modified: {report.NodeChanges.NodesModified}");
        if (report.NodeChanges.Details.Any())
        {
            // The Modified count covers every changed node, but at most 10 detail entries are
            // printed.
            sb.AppendLine("  Details (first 10):");
            foreach (var change in report.NodeChanges.Details.Take(10))
            {
                sb.AppendLine($"    - {change.NodeId} ({change.ChangeType}):");
                foreach (var kv in change.Changes)
                    sb.AppendLine($"        {kv.Key}: {kv.Value}");
            }
        }
        sb.AppendLine();

        // Edge Changes
        sb.AppendLine("EDGE CHANGES:");
        sb.AppendLine($"  Added: {report.EdgeChanges.EdgesAdded}");
        sb.AppendLine($"  Removed: {report.EdgeChanges.EdgesRemoved}");
        sb.AppendLine($"  Modified: {report.EdgeChanges.EdgesModified}");
        if (report.EdgeChanges.Details.Any())
        {
            // Edge details use the same 10-entry cap as node details.
            sb.AppendLine("  Details (first 10):");
            foreach (var change in report.EdgeChanges.Details.Take(10))
            {
                sb.AppendLine($"    - {change.EdgeId} ({change.ChangeType}):");
                foreach (var kv in change.Changes)
                    sb.AppendLine($"        {kv.Key}: {kv.Value}");
            }
        }
        sb.AppendLine();

        sb.AppendLine("=".PadRight(80, '='));

        return sb.ToString();
    }

    /// <summary>
    /// Complete snapshot of graph state at a specific phase.
    /// </summary>
    public class GraphSnapshot
    {
        public DateTime Timestamp { get; set; }
        public string Phase { get; set; } = string.Empty;
        /// <summary>
        /// Read from the live graph at capture time; these totals are the divisors in the warning,
        /// error and score thresholds.
        /// </summary>
        public int TotalNodes { get; set; }
        public int TotalEdges { get; set; }
        public List<NodeSnapshot> Nodes { get; set; } = new();
        public List<EdgeSnapshot> Edges { get; set; } = new();
        /// <summary>
        /// Keys such as NodeOverlaps, EdgeCrossings, TotalBends, IsolatedNodes and
        /// AverageEdgeLength must be present with their boxed types before warnings, errors or
        /// scores are computed.
        /// </summary>
        public Dictionary<string, object> Metrics { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>
    /// Snapshot of a node's state.
    /// </summary>
    public class NodeSnapshot
    {
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string BpmnElementType { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        /// <summary>
        /// A negative Layer means unassigned: it is left out of the layer distribution and raises a
        /// warning for real nodes.
        /// </summary>
        public int Layer { get; set; }
        public int PositionInLayer { get; set; }
        /// <summary>
        /// Dummy nodes are left out of the type, layer, connectivity, bounding-box and overlap
        /// metrics and the origin and negative-coordinate checks, but still take part in crossing
        /// estimates and node diffs.
        /// </summary>
        public bool IsDummy { get; set; }
        public int IncomingCount { get; set; }
        public int OutgoingCount { get; set; }
        public string? GroupId { get; set; }
        public string? PoolId { get; set; }
        public string? LaneId { get; set; }
    }

    /// <summary>
    /// Snapshot of an edge's state.
    /// </summary>
    public class EdgeSnapshot
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Holds the literal NULL when the source was missing at capture; TargetId follows the same
        /// rule.
        /// </summary>
        public string SourceId { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public bool IsFeedback { get; set; }
        public bool IsLongSpan { get; set; }
        public int RoutingPointsCount { get; set; }
        public double Length { get; set; }
        public int BendCount { get; set; }
        public string? Label { get; set; }
    }

    /// <summary>
    /// Report comparing two graph snapshots.
    /// </summary>
    public class ComparisonReport
    {
        public DateTime Timestamp { get; set; }
        public string BeforePhase { get; set; } = string.Empty;
        public string AfterPhase { get; set; } = string.Empty;
        public Dictionary<string, MetricChange> MetricChanges { get; set; } = new();
        public NodeChanges NodeChanges { get; set; } = new();
        public EdgeChanges EdgeChanges { get; set; } = new();
        public double QualityScore { get; set; }
        public List<string> QualityIssues { get; set; } = new();
    }

    /// <summary>
    /// Change in a metric value.
    /// </summary>
    public class MetricChange
    {
        /// <summary>
        /// Boxed metric values; either side is null when the key existed in only one snapshot.
        /// </summary>
        public object? Before { get; set; }
        public object? After { get; set; }
        /// <summary>
        /// Set only when both sides are int or both are double.
        /// </summary>
        public double? PercentChange { get; set; }
        public string ChangeType { get; set; } = string.Empty; // Improved, Worsened, Unchanged, Changed
    }

    /// <summary>
    /// Changes to nodes between snapshots.
    /// </summary>
    public class NodeChanges
    {
        /// <summary>
        /// Added and removed nodes are only counted; Details holds entries for modified nodes
        /// alone.
        /// </summary>
        public int NodesAdded { get; set; }
        public int NodesRemoved { get; set; }
        public int NodesModified { get; set; }
        public List<NodeChange> Details { get; set; } = new();
    }

    /// <summary>
    /// Change to a specific node.
    /// </summary>
    public class NodeChange
    {
        public string NodeId { get; set; } = string.Empty;
        public string ChangeType { get; set; } = string.Empty;
        /// <summary>
        /// Maps Position, Layer or PositionInLayer to a formatted before → after string.
        /// </summary>
        public Dictionary<string, object> Changes { get; set; } = new();
    }

    /// <summary>
    /// Changes to edges between snapshots.
    /// </summary>
    public class EdgeChanges
    {
        /// <summary>
        /// As for nodes, added and removed edges are only counted and Details holds modified edges.
        /// </summary>
        public int EdgesAdded { get; set; }
        public int EdgesRemoved { get; set; }
        public int EdgesModified { get; set; }
        public List<EdgeChange> Details { get; set; } = new();
    }

    /// <summary>
    /// Change to a specific edge.
    /// </summary>
    public class EdgeChange
    {
        public string EdgeId { get; set; } = string.Empty;
        public string ChangeType { get; set; } = string.Empty;
        /// <summary>
        /// Keys are IsFeedback, RoutingPoints or Length, each with a before → after string.
        /// </summary>
        public Dictionary<string, object> Changes { get; set; } = new();
    }
}
