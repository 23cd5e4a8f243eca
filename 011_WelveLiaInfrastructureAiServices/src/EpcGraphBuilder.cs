using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Models.Layout;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Shared.Constants;
using EdgeType = WelveLia.Infrastructure.Ai.Models.Layout.EdgeType;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Builds LayoutGraph from ProcessMapDto
/// Maps AI wizard models to neutral layout graph
/// </summary>
public class EpcGraphBuilder
{
    private readonly ILogger<EpcGraphBuilder> _logger;

    /// <summary>
    /// The logger may be omitted; every log call below uses ?. so the builder also runs without
    /// one.
    /// </summary>
    public EpcGraphBuilder(ILogger<EpcGraphBuilder> logger = null!)
    {
        _logger = logger!;
    }

    /// <summary>
    /// Build layout graph from process map
    /// </summary>
    public LayoutGraph BuildGraph(ProcessMapDto processMap, BpmnLayoutConfig? config = null)
    {
        var graph = new LayoutGraph
        {
            Config = config ?? new BpmnLayoutConfig()
        };

        // Build nodes
        BuildNodes(processMap, graph);

        // Build edges (now that graph.Nodes is populated)
        BuildEdges(processMap, graph);

        // Compute feedback edges after both nodes and edges are created
        IdentifyFeedbackEdges(graph);

        return graph;
    }



    /// <summary>
    /// Build nodes from process map steps
    /// </summary>
    private void BuildNodes(ProcessMapDto processMap, LayoutGraph graph)
    {
        var nodeMap = new Dictionary<string, LayoutNode>();

        // Create nodes from steps
        foreach (var step in processMap.Steps)
        {
            // The node type and the EPC element kind are mapped separately and can disagree. For
            // example, "horizontalroad" gives a Task node but an organizational_unit element, so
            // it is handled as an artifact.
            var nodeType = MapStepTypeToNodeType(step.Type);
            var epcElementType = MapStepTypeToEpcElement(step.Type);
            // Size comes only from the shared EPC defaults for the element kind. Nothing in the
            // step overrides it.
            var (stepWidth, stepHeight) = WelveLia.Shared.Constants.DefaultShapeSettings.GetSize("epc", epcElementType);
            int width = stepWidth;
            int height = stepHeight;
            
            var isArtifact = IsArtifactElement(epcElementType);
            
            // Artifacts never keep a GroupId, so they are never attached as children of a group.
            var node = new LayoutNode
            {
                Id = step.Id,
                Type = nodeType,
                BpmnElementType = epcElementType,
                Label = step.Name,
                Width = width,
                Height = height,
                GroupId = isArtifact ? null : step.GroupId?.ToString(),
                Properties = step.Properties ?? new Dictionary<string, object>()
            };

            // Preserve absolute AI position for fallback
            if (step.Position != null)
            {
                node.X = step.Position.X;
                node.Y = step.Position.Y;
            }

            // With duplicate step ids, the map keeps the last node. Children are then linked to
            // that node.
            nodeMap[step.Id] = node;
            graph.AddNode(node);
        }

        // Establish parent-child relationships based on GroupId
        foreach (var node in graph.Nodes)
        {
            if (string.IsNullOrEmpty(node.GroupId)) continue;
            // A GroupId that names no step leaves the node without a parent. A node gets a parent
            // only when its group is itself a step.
            if (nodeMap.TryGetValue(node.GroupId, out var parent))
            {
                node.ParentNode = parent;
                parent.Children.Add(node);
            }
        }
    }

    /// <summary>
    /// Build edges from process map connections
    /// </summary>
    private void BuildEdges(ProcessMapDto processMap, LayoutGraph graph)
    {
        _logger?.LogInformation("Building {Count} edges for EPC graph", processMap.Connections.Count);

        foreach (var connection in processMap.Connections)
        {
            var sourceNode = graph.FindNode(connection.FromStepId);
            var targetNode = graph.FindNode(connection.ToStepId);

            // Connections whose endpoints are not nodes are dropped with a warning. No edge is
            // created for them.
            if (sourceNode == null || targetNode == null)
            {
                _logger?.LogWarning("Invalid connection: {From} -> {To} (nodes not found)", connection.FromStepId, connection.ToStepId);
                continue;
            }

            // Map connection type to edge type
            var edgeType = MapConnectionTypeToEdgeType(connection.Type);

            var edge = new LayoutEdge
            {
                Id = connection.Id,
                Source = sourceNode,
                Target = targetNode,
                Type = edgeType,
                Label = connection.Condition
            };

            graph.AddEdge(edge);

            _logger?.LogDebug("Edge: {SourceId} ({SourceType}) -> {TargetId} ({TargetType}), Condition: {Condition}", 
                sourceNode.Id, sourceNode.BpmnElementType, targetNode.Id, targetNode.BpmnElementType, 
                string.IsNullOrEmpty(connection.Condition) ? "<none>" : connection.Condition);
        }

        // Log summary for gateways
        foreach (var gateway in graph.Nodes.Where(n => n.Type == NodeType.Gateway).ToList())
        {
            var outgoingCount = gateway.OutgoingEdges.Count;
            _logger?.LogInformation("Gateway {Id} ({EpcType}): {Outgoing} outgoing edges, {Incoming} incoming edges", 
                gateway.Id, gateway.BpmnElementType, outgoingCount, gateway.IncomingEdges.Count);
        }
    }

    /// <summary>
    /// Identify and mark feedback edges (cycles) in the EPC graph
    /// Uses DFS to detect back edges that would create cycles
    /// </summary>
    private void IdentifyFeedbackEdges(LayoutGraph graph)
    {
        var visited = new HashSet<string>();
        var recursionStack = new HashSet<string>();
        var feedbackEdges = new List<LayoutEdge>();

        // DFS from each start node
        var startNodes = graph.GetStartNodes().ToList();
        foreach (var node in startNodes)
        {
            // Which edges get marked depends on start-node and edge order. An edge into a node
            // already finished by an earlier search is not on the recursion stack, so it is not
            // marked.
            if (!visited.Contains(node.Id))
            {
                DetectCyclesInFlow(node);
            }
        }

        // Also DFS from any unvisited nodes (for isolated subgraphs or loop entry points)
        foreach (var node in graph.Nodes.Where(n => !visited.Contains(n.Id)))
        {
            // Where is evaluated lazily, so nodes reached by a search earlier in this loop are
            // skipped. Artifact nodes are reached only here, as roots, because searches never
            // follow edges into them.
            DetectCyclesInFlow(node);
        }

        // DFS-based cycle detection for flow edges
        void DetectCyclesInFlow(LayoutNode node)
        {
            visited.Add(node.Id);
            recursionStack.Add(node.Id);

            // Only check flow edges (not artifact edges)
            foreach (var edge in node.OutgoingEdges.Where(e => IsFlowEdge(e)))
            {
                // An edge to a node that is visited but no longer on the stack is a cross or
                // forward edge. It stays unmarked.
                if (!visited.Contains(edge.Target.Id))
                {
                    DetectCyclesInFlow(edge.Target);
                }
                else if (recursionStack.Contains(edge.Target.Id))
                {
                    // Back edge detected - this is a feedback edge (cycle)
                    edge.IsFeedback = true;
                    feedbackEdges.Add(edge);
                }
            }

            // Leaving the stack on return keeps later edges into this node from counting as back
            // edges.
            recursionStack.Remove(node.Id);
        }
    }

    /// <summary>
    /// Check if edge is part of the flow graph (not artifact edge)
    /// </summary>
    private bool IsFlowEdge(LayoutEdge edge)
    {
        // Check if either source or target is an artifact
        return !IsArtifactElement(edge.Source.BpmnElementType) && !IsArtifactElement(edge.Target.BpmnElementType);
    }

    /// <summary>
    /// Check if EPC element type is an artifact (not flow control)
    /// </summary>
    private bool IsArtifactElement(string epcElementType)
    {
        // These names must match the strings returned by MapStepTypeToEpcElement exactly,
        // including case.
        return epcElementType switch
        {
            "document" or "database" or "location" or "cluster_information" or 
            "organizational_unit" or "person" or "entity" or "role" or 
            "risk" or "it_system" or "product" => true,
            _ => false
        };
    }

    /// <summary>
    /// Map step type string to NodeType enum
    /// </summary>
    private NodeType MapStepTypeToNodeType(string stepType)
    {
        // stepType must not be null. Matching is case-insensitive because of the lowercasing here.
        var type = stepType.ToLower();

        // Handle plugin-style types
        if (type.StartsWith("startevent"))
            return NodeType.StartEvent;
        // The prefix checks run before the substring checks below, so "startevent..." types stay
        // events.
        if (type.StartsWith("endevent"))
            return NodeType.EndEvent;
        if (type.StartsWith("intermediateevent"))
            return NodeType.IntermediateEvent;
        if (type == "xor" || type == "and" || type == "or" || type.Contains("gateway") || type == "decision")
            return NodeType.Gateway;

        // Data stereotypes from AI should be mapped to data nodes so they render as EPC data stereotypes
        if (type == "dataobject" || type == "document" || type == "datastorage" || type == "database" || type == "data_storage" || type == "input")
            return NodeType.DataObject;

        // Check if it's a data-like stereotype (cluster, product, risk, entity, organizational, role, positions, persons)
        if (type.Contains("cluster", StringComparison.Ordinal) ||
            type.Contains("product", StringComparison.Ordinal) ||
            type.Contains("risk", StringComparison.Ordinal) ||
            type.Contains("entity", StringComparison.Ordinal) ||
            type.Contains("object", StringComparison.Ordinal) ||
            type.Contains("organizational", StringComparison.Ordinal) ||
            type.Contains("orgunit", StringComparison.Ordinal) ||
            type.Contains("person", StringComparison.Ordinal) ||
            type.Contains("role", StringComparison.Ordinal) ||
            type.Contains("position", StringComparison.Ordinal) ||
            type.Contains("staff", StringComparison.Ordinal))
        {
            // Substring matches are broad. For example, "businessobject" or "staffrole" both
            // become DataObject, and any unmatched type falls to Task.
            return NodeType.DataObject;
        }

        // Handle semantic types
        return type switch
        {
            "start" => NodeType.StartEvent,
            "end" => NodeType.EndEvent,
            "task" => NodeType.Task,
            "subprocess" => NodeType.SubProcess,
            "event" => NodeType.IntermediateEvent,
            "horizontalroad" => NodeType.Task,
            _ => NodeType.Task
        };
    }

    /// <summary>
    /// Map step type string to EPC element type
    /// </summary>
    private string MapStepTypeToEpcElement(string stepType)
    {
        // Order matters. Exact "xor", "and" and "or" are caught before the generic gateway branch.
        var type = stepType.ToLower();

        // Handle plugin-style types or full event types
        if (type.StartsWith("startevent") || type.StartsWith("endevent") || type.StartsWith("intermediateevent") ||
            type == "start" || type == "end" || type == "event")
            return "event";

        // Handle activity/process types
        if (type == "task" || type == "subprocess" || type == "activity")
            return "activity";

        // Handle XOR type from AI layout (must be before generic gateway check)
        if (type == "xor")
            return "xor";

        // Check for AND type first before generic gateway
        if (type == "and")
            return "and";

        // Check for OR type first before generic gateway
        if (type == "or")
            return "or";

        // Handle gateway types - detect specific gateway type from AI context
        if (type.Contains("gateway") || type == "decision")
        {
            // Check if this is a specific gateway type from AI (parallel, inclusive)
            if (type.Contains("parallel") || type.Contains("and"))
                return "and";
            // "and" is tested first, so a type containing both "and" and "or" becomes "and". For
            // example, "inclusivegateway" gives "or" and "parallelgateway" gives "and". Any other
            // gateway gives "xor".
            if (type.Contains("inclusive") || type.Contains("or"))
                return "or";
            // Default to exclusive gateway
            return "xor";
        }

        // Handle role types from AI wizard - map to organizational_unit for cross-functional lane rendering
        if (type == "horizontalroad")
            return "organizational_unit";

        // Handle data-like types
        if (type == "dataobject" || type == "document" || type == "input")
            return "document";
        if (type == "datastorage" || type == "database" || type == "data_storage")
            return "database";

        // Handle EPC specific typs from AI
        if (type.Contains("cluster", StringComparison.Ordinal))
            return "cluster_information";
        // Earlier checks win when several substrings match. For example, "product_risk" gives
        // "product", and "personrole" gives "person" rather than "role".
        if (type.Contains("product", StringComparison.Ordinal))
            return "product";
        if (type.Contains("risk", StringComparison.Ordinal))
            return "risk";
        // Exact "dataobject" was already taken as "document" above, so only other "object" types
        // reach this check.
        if (type == "entity" || type.Contains("object", StringComparison.Ordinal))
            return "entity";
        if (type.Contains("organizational", StringComparison.Ordinal) || type.Contains("orgunit", StringComparison.Ordinal))
            return "organizational_unit";
        if (type.Contains("person", StringComparison.Ordinal) || type.Contains("position", StringComparison.Ordinal) || type.Contains("staff", StringComparison.Ordinal))
            return "person";
        if (type.Contains("role", StringComparison.Ordinal))
            return "role";

        // Default to activity for unknown types
        return "activity";
    }

    /// <summary>
    /// Map connection type string to EdgeType enum
    /// </summary>
    private EdgeType MapConnectionTypeToEdgeType(string connectionType)
    {
        // connectionType must not be null. Empty or unknown types become SequenceFlow.
        return connectionType.ToLower() switch
        {
            "message" => EdgeType.MessageFlow,
            "association" => EdgeType.Association,
            "data" => EdgeType.DataFlow,
            "inputdata" => EdgeType.DataFlow,
            "outputdata" => EdgeType.DataFlow,
            _ => EdgeType.SequenceFlow
        };
    }
}
