/*
 * Checks the flow structure of a process map. Both map shapes are turned into neutral nodes and
 * edges, and nodes are classed by their normalised type name. One core pass builds directed
 * adjacency among flow nodes and reports several findings: tasks no start reaches, tasks that
 * reach no end, flow connections naming unknown steps, required tasks absent from the map, and the
 * number of separate task clusters. Attached events are linked from their host, so they are
 * reached through it. The two public entry points differ only in how they read hosts and flow
 * flags, and in whether start and end events are required by default.
 */
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services.Verification;

public static class BpmnFlowTopologyAnalyzer
{
    /// <summary>
    /// Reads an attached event's host from the step's related_step_id property, falling back to its
    /// group id, and flags connections as flow by their type name.
    /// </summary>
    public static BpmnFlowTopologyResult Analyze(
        ProcessMapDto map,
        IReadOnlyCollection<string>? requiredTaskIds = null,
        bool requireTerminals = false)
    {
        var nodes = map.Steps.Select(step => new FlowNode(
            step.Id,
            step.Type,
            IsAttachedEvent(step.Type) ? GetRelatedStepId(step) : null));
        var edges = map.Connections.Select(connection => new FlowEdge(
            connection.Id,
            connection.FromStepId,
            connection.ToStepId,
            IsFlowConnection(connection.Type)));
        return Analyze(nodes, edges, requiredTaskIds, requireTerminals);
    }

    /// <summary>
    /// Reads the host from the node's parent id. A connector with a typed connection type counts as
    /// flow only for the listed sequence or message kinds. Without a typed value, only a connector
    /// whose type is "step", in any case, counts.
    /// </summary>
    public static BpmnFlowTopologyResult Analyze(
        MapDto map,
        IReadOnlyCollection<string>? requiredTaskIds = null,
        bool requireTerminals = true)
    {
        var nodes = map.Nodes.Select(node => new FlowNode(
            node.Id.ToString(),
            node.Type,
            IsAttachedEvent(node.Type) ? node.ParentId : null));
        var edges = map.Connectors.Select(connection => new FlowEdge(
            connection.Id.ToString(),
            connection.Source.ToString(),
            connection.Target.ToString(),
            connection.Data?.ConnectionType is { } connectionType
                ? connectionType is ConnectionType.DefaultSequenceFlow or
                    ConnectionType.Default or ConnectionType.ConditionalSequenceFlow or
                    ConnectionType.MessageFlow or
                    ConnectionType.InitiatingMessageFlowWithDecorator
                : string.Equals(connection.Type, "step", StringComparison.OrdinalIgnoreCase)));
        return Analyze(nodes, edges, requiredTaskIds, requireTerminals);
    }

    /// <summary>
    /// Compares after Normalize, so "Sequence_Flow" and "sequence flow" both match "sequenceflow".
    /// </summary>
    public static bool IsFlowConnection(string type)
        => Normalize(type) is "normal" or "default" or "message" or "conditional" or
            "messageflow" or "sequence" or "sequenceflow" or "defaultsequenceflow" or
            "conditionalsequenceflow" or "initiatingmessageflowwithdecorator" or
            "noninitiatingmessageflowwithdecorator";

    /// <summary>
    /// Gateways, decisions and intermediate events count as flow nodes alongside tasks and
    /// terminals; any other type returns false and stays outside the graph.
    /// </summary>
    public static bool IsFlowNodeType(string type)
    {
        var normalized = Normalize(type);
        return IsTaskType(type) || IsStart(type) || IsEnd(type) || IsAttachedEvent(type) ||
               normalized.StartsWith("gateway", StringComparison.Ordinal) ||
               normalized is "decision" or "event" ||
               normalized.StartsWith("intermediateevent", StringComparison.Ordinal);
    }

    /// <summary>
    /// "UserTask" normalises to "usertask" and matches by suffix, while "CallActivity" and
    /// "SubProcess" match by substring.
    /// </summary>
    public static bool IsTaskType(string type)
    {
        var normalized = Normalize(type);
        return normalized.EndsWith("task", StringComparison.Ordinal) ||
               normalized.Contains("activity", StringComparison.Ordinal) ||
               normalized.Contains("subprocess", StringComparison.Ordinal);
    }

    private static bool IsStart(string type)
    {
        var normalized = Normalize(type);
        return normalized == "start" || normalized.StartsWith("startevent", StringComparison.Ordinal);
    }

    private static bool IsEnd(string type)
    {
        var normalized = Normalize(type);
        return normalized == "end" || normalized.StartsWith("endevent", StringComparison.Ordinal);
    }

    private static bool IsAttachedEvent(string type)
    {
        var normalized = Normalize(type);
        return normalized.StartsWith("boundary", StringComparison.Ordinal) ||
               normalized.StartsWith("intermediateeventcatch", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only letters and digits and lower-cases them invariantly, so "Boundary-Event" becomes
    /// "boundaryevent". Null or empty input gives an empty string, which passes none of the type
    /// checks.
    /// </summary>
    private static string Normalize(string value)
        => string.IsNullOrEmpty(value) ? string.Empty :
           new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private static string? GetRelatedStepId(ProcessStepDto step)
        => step.Properties?.GetValueOrDefault("related_step_id")?.ToString() ??
           step.GroupId?.ToString();

    private static BpmnFlowTopologyResult Analyze(
        IEnumerable<FlowNode> sourceNodes,
        IEnumerable<FlowEdge> sourceEdges,
        IReadOnlyCollection<string>? requiredTaskIds,
        bool requireTerminals)
    {
        // Ids compare case-insensitively throughout, and two node ids that repeat or differ only
        // in case make ToDictionary throw.
        var nodes = sourceNodes.ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        var flowNodes = nodes.Values.Where(node => IsFlowNodeType(node.Type)).ToList();
        var flowNodeIds = flowNodes.Select(node => node.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var taskIds = flowNodes.Where(node => IsTaskType(node.Type)).Select(node => node.Id).ToList();
        var taskIdSet = taskIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every flow node gets empty outgoing and incoming sets up front, so Walk can index any
        // flow node, even one with no edges.
        var outgoing = flowNodeIds.ToDictionary(id => id, id => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var incoming = flowNodeIds.ToDictionary(id => id, id => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var invalid = new List<string>();

        foreach (var edge in sourceEdges.Where(edge => edge.IsFlow))
        {
            // A flow edge naming an id absent from the map is reported as invalid. One that
            // touches a known node that is not a flow node is dropped without a report.
            if (!nodes.ContainsKey(edge.From) || !nodes.ContainsKey(edge.To))
                invalid.Add(edge.Id);
            else if (flowNodeIds.Contains(edge.From) && flowNodeIds.Contains(edge.To))
                AddDirectedEdge(edge.From, edge.To);
        }

        foreach (var node in flowNodes)
        {
            // Links host to attached event so a boundary event is reached whenever its host is.
            // Hosts outside the flow nodes and self-references are skipped.
            if (node.HostId != null && flowNodeIds.Contains(node.HostId) &&
                !string.Equals(node.HostId, node.Id, StringComparison.OrdinalIgnoreCase))
                AddDirectedEdge(node.HostId, node.Id);
        }

        var starts = flowNodes.Where(node => IsStart(node.Type)).Select(node => node.Id).ToList();
        var ends = flowNodes.Where(node => IsEnd(node.Type)).Select(node => node.Id).ToList();
        // A task missing from the forward set is unreachable from every start, and one missing
        // from the backward set cannot reach any end.
        var forward = Walk(starts, outgoing);
        var backward = Walk(ends, incoming);
        var normalAdjacency = flowNodeIds.ToDictionary(
            id => id,
            id => outgoing[id].Concat(incoming[id]).ToHashSet(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        var seenTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var components = 0;
        // The Where runs lazily, so tasks already swept into seenTasks by an earlier walk are
        // skipped. Walks also cross gateways and events, so tasks joined only through them share a
        // component. Example: start S to task A to end E, plus a lone task B, gives two
        // components, and B is both unreachable and a dead end.
        foreach (var taskId in taskIds.Where(id => !seenTasks.Contains(id)))
        {
            components++;
            seenTasks.UnionWith(Walk([taskId], normalAdjacency));
        }

        // Local function declared after its uses; it captures the two adjacency maps.
        void AddDirectedEdge(string from, string to)
        {
            outgoing[from].Add(to);
            incoming[to].Add(from);
        }

        // Without requiredTaskIds, the missing check runs over the map's own tasks and so comes
        // out empty. With requireTerminals set and no start, forward is empty and every task is
        // listed unreachable; ends behave the same for dead ends.
        return new BpmnFlowTopologyResult
        {
            MissingTaskIds = (requiredTaskIds ?? taskIds).Where(id => !taskIdSet.Contains(id)).ToList(),
            UnreachableTaskIds = starts.Count > 0 || requireTerminals ? taskIds.Where(id => !forward.Contains(id)).ToList() : [],
            DeadEndTaskIds = ends.Count > 0 || requireTerminals ? taskIds.Where(id => !backward.Contains(id)).ToList() : [],
            InvalidFlowConnectionIds = invalid,
            TaskComponentCount = components,
            HasStart = starts.Count > 0,
            HasEnd = ends.Count > 0,
            RequireTerminals = requireTerminals
        };
    }

    /// <summary>
    /// Iterative depth-first search returning every id reachable from the roots, roots included.
    /// The seen check makes cycles and repeated pushes harmless. Every id reached must be a key of
    /// adjacency, which holds because only flow node ids enter it.
    /// </summary>
    private static HashSet<string> Walk(
        IEnumerable<string> roots,
        IReadOnlyDictionary<string, HashSet<string>> adjacency)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>(roots);
        while (stack.TryPop(out var id))
        {
            if (!seen.Add(id)) continue;
            foreach (var next in adjacency[id]) stack.Push(next);
        }
        return seen;
    }

    /// <summary>
    /// HostId is set only for attached events and names the node they sit on.
    /// </summary>
    private sealed record FlowNode(string Id, string Type, string? HostId);
    private sealed record FlowEdge(string Id, string From, string To, bool IsFlow);
}
