/*
 * Converts a ProcessMapDto into a LayoutGraph in three ordered passes: steps become nodes,
 * connections become edges, and a depth-first search flags cycle-closing edges as feedback. Each
 * step type is mapped twice, to a coarse NodeType and to a BPMN element name, and the element name
 * drives default sizes and border-attachment rules. Parent links come from each step's GroupId and
 * are wired only after every node exists. Border hosts are resolved after that, because one
 * fallback host is the parent. Edge building looks endpoints up by id, so it must follow node
 * building, and any connection touching an artifact becomes an association that the cycle search
 * ignores.
 */
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Shared.Constants;
using EdgeType = WelveLia.Infrastructure.Ai.Models.Layout.EdgeType;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.Infrastructure.Ai.Services.Layout
{
    /// <summary>
    /// Builds a LayoutGraph from BPMN process map.
    /// Converts process steps and connections to layout graph structure.
    /// </summary>
    public class BpmnGraphBuilder
    {
        /// <summary>
        /// Build a layout graph from a process map.
        /// </summary>
        public LayoutGraph BuildGraph(ProcessMapDto processMap, BpmnLayoutConfig? config = null)
        {
            // A null config is replaced with a fresh BpmnLayoutConfig, so later passes can read
            // graph.Config without a null check.
            var graph = new LayoutGraph
            {
                Config = config ?? new BpmnLayoutConfig()
            };

            // Build nodes
            BuildNodes(processMap, graph);

            // Build edges
            BuildEdges(processMap, graph);

            // Identify back-edges (loops)
            IdentifyFeedbackEdges(graph);

            return graph;
        }

        /// <summary>
        /// Build layout nodes from process steps.
        /// </summary>
        private void BuildNodes(ProcessMapDto processMap, LayoutGraph graph)
        {
            // Keyed by step Id; a later step with a repeated Id replaces the earlier entry, so
            // grouped children would attach to the later node.
            var stepLookup = new Dictionary<string, LayoutNode>();
            foreach (var step in processMap.Steps)
            {
                var nodeType = MapStepTypeToNodeType(step.Type);
                var bpmnType = MapStepTypeToBpmnElement(step.Type);
                // Default size for the mapped element at scale 1.0, used only when the step gives
                // no positive width or height of its own.
                var (defaultWidth, defaultHeight) = DefaultShapeSettings.GetSize("bpmn", bpmnType, 1.0);

                // A missing position or a non-positive size falls back per axis: a width of 0
                // takes the default, while a width of 150 stays 150.
                var width = step.Position is { Width: > 0 } ? (float)step.Position.Width : defaultWidth;
                var height = step.Position is { Height: > 0 } ? (float)step.Position.Height : defaultHeight;

                // Reclassify pools that serve as containers for lanes
                if (nodeType == NodeType.Pool && !string.IsNullOrEmpty(step.GroupId?.ToString()))
                {
                    // Only the outermost container keeps the Pool type, and BpmnFlowPoolResolver
                    // stops at Pool nodes; a pool nested in a group is treated as a lane, while
                    // its BpmnElementType is left unchanged.
                    nodeType = NodeType.Lane;
                }

                var node = new LayoutNode
                {
                    Id = step.Id,
                    Type = nodeType,
                    BpmnElementType = bpmnType,
                    Label = step.Name,
                    GroupId = step.GroupId?.ToString(),
                    Width = width,
                    Height = height,
                    Properties = step.Properties ?? new Dictionary<string, object>()
                };

                // Without a position, X and Y keep the LayoutNode defaults.
                if (step.Position != null)
                {
                    node.X = step.Position.X;
                    node.Y = step.Position.Y;
                }

                stepLookup[step.Id] = node;
                graph.AddNode(node);
            }

            // Set up parent-child relationships
            foreach (var node in graph.Nodes)
            {
                // Runs as a second pass so a GroupId may name a step listed later; an unknown
                // GroupId leaves ParentNode null, and the raw GroupId is what BpmnFlowPoolResolver
                // returns for such a root.
                if (!string.IsNullOrEmpty(node.GroupId) && stepLookup.TryGetValue(node.GroupId, out var parent))
                {
                    node.ParentNode = parent;
                    parent.Children.Add(node);
                }
            }

            // Must run after the parent pass, because the fallback host is node.ParentNode.
            ResolveBorderAttachmentHosts(graph, stepLookup);
        }

        private static void ResolveBorderAttachmentHosts(
            LayoutGraph graph,
            IReadOnlyDictionary<string, LayoutNode> nodeLookup)
        {
            foreach (var node in graph.Nodes)
            {
                // Only element types listed in CanAttachToBorder get a host; all other nodes keep
                // their default HostNode and IsBorderAttached values.
                if (!NotationsElements.CanAttachToBorder.Contains(node.BpmnElementType))
                {
                    continue;
                }

                var relatedStepId = GetRelatedStepId(node);
                LayoutNode? relatedHost = null;
                // An explicit related_step_id wins only if it resolves to a different node whose
                // element type can carry boundary nodes; a self-reference or an unknown id is
                // ignored.
                if (relatedStepId is not null
                    && nodeLookup.TryGetValue(relatedStepId, out var resolvedRelatedHost)
                    && !ReferenceEquals(resolvedRelatedHost, node)
                    && IsValidAttachmentHost(resolvedRelatedHost))
                {
                    relatedHost = resolvedRelatedHost;
                }

                // The parent serves as host only if it can carry boundary nodes and either this
                // node is a boundary event or the parent is not a container element, so an
                // ordinary attachable element placed inside a container is not pinned to that
                // container's border.
                var parentHost = node.ParentNode is not null && IsValidAttachmentHost(node.ParentNode)
                    && (node.IsBoundaryEvent || !Enumerable.Contains(BpmnElements.AllContainerElements, node.ParentNode.BpmnElementType))
                    ? node.ParentNode
                    : null;

                // The related step takes precedence over the parent, and IsBorderAttached simply
                // mirrors whether any host was found.
                node.HostNode = relatedHost ?? parentHost;
                node.IsBorderAttached = node.HostNode is not null;
            }
        }

        private static string? GetRelatedStepId(LayoutNode node)
        {
            // Requires a non-null value whose ToString is not blank; a value of "  " yields null,
            // so no lookup is attempted.
            return node.Properties.TryGetValue("related_step_id", out var value) && value is not null
                ? value.ToString() is { } stepId && !string.IsNullOrWhiteSpace(stepId)
                    ? stepId
                    : null
                : null;
        }

        private static bool IsValidAttachmentHost(LayoutNode candidate)
        {
            return BpmnElements.CanHaveBoundaryNodes.Contains(candidate.BpmnElementType);
        }

        /// <summary>
        /// Build layout edges from process connections.
        /// </summary>
        private void BuildEdges(ProcessMapDto processMap, LayoutGraph graph)
        {
            // These counters feed only the summary log line at the end.
            var totalConnections = processMap.Connections.Count;
            var addedConnections = 0;
            var skippedConnections = 0;
            var artifactAssociations = 0;
            
            foreach (var connection in processMap.Connections)
            {
                var source = graph.FindNode(connection.FromStepId);
                var target = graph.FindNode(connection.ToStepId);

                // A connection whose endpoint id matches no node is dropped and logged rather than
                // raising an error.
                if (source == null || target == null)
                {
                    skippedConnections++;
                    Console.WriteLine($"[BuildEdges] Skipped invalid connection: {connection.FromStepId} -> {connection.ToStepId} (source: {source != null}, target: {target != null})");
                    continue;
                }

                // Artifact nodes (data objects, data stores) attach to flow elements.
                // Any association between one and a flow element should be rendered as an association.
                if (source.IsArtifact || target.IsArtifact)
                {
                    // The count goes on the endpoint opposite a source artifact: the target when
                    // the source is an artifact, otherwise the source; if both ends are artifacts,
                    // the target is counted.
                    var artifactNode = source.IsArtifact ? target : source;
                    artifactNode.ArtifactAssociationCount++;
                    artifactAssociations++;
                    // The type is forced to Association whatever connection.Type says, and the
                    // stored connectionType is overwritten to match.
                    var associationEdge = new LayoutEdge
                    {
                        Id = connection.Id,
                        Source = source,
                        Target = target,
                        Type = EdgeType.Association,
                        Label = connection.Condition,
                        Properties = new Dictionary<string, object>
                        {
                            ["connectionType"] = "association",
                            ["condition"] = connection.Condition ?? string.Empty
                        }
                    };
                    graph.AddEdge(associationEdge);
                    addedConnections++;
                    continue;
                }

                // Only message, association and data get special types; any other value, including
                // an empty one, becomes a sequence flow.
                var edgeType = MapConnectionTypeToEdgeType(connection.Type);

                var edge = new LayoutEdge
                {
                    Id = connection.Id,
                    Source = source,
                    Target = target,
                    Type = edgeType,
                    Label = connection.Condition,
                    Properties = new Dictionary<string, object>
                    {
                        ["connectionType"] = connection.Type,
                        ["condition"] = connection.Condition ?? string.Empty
                    }
                };

                graph.AddEdge(edge);
                addedConnections++;
                
                // Log event connections specifically
                if (source.BpmnElementType.Contains("event", StringComparison.OrdinalIgnoreCase) || 
                    target.BpmnElementType.Contains("event", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[BuildEdges] Event connection added: {source.BpmnElementType} ({source.Id}) -> {target.BpmnElementType} ({target.Id})");
                }
            }
            
            Console.WriteLine($"[BuildEdges] Summary: {totalConnections} total, {addedConnections} added, {skippedConnections} invalid, {artifactAssociations} artifact associations");
        }

        /// <summary>
        /// Identify feedback edges (back-edges that create cycles).
        /// </summary>
        private void IdentifyFeedbackEdges(LayoutGraph graph)
        {
            // Both sets are keyed by node Id: visited marks nodes already explored, and
            // recursionStack marks nodes on the current DFS path.
            var visited = new HashSet<string>();
            var recursionStack = new HashSet<string>();
            var feedbackEdges = new List<LayoutEdge>();

            // DFS from start nodes
            var startNodes = graph.GetStartNodes();
            // Starting from start nodes makes the edges closing loops back toward the start the
            // ones marked as feedback, rather than edges chosen by node order.
            foreach (var startNode in startNodes)
            {
                if (!visited.Contains(startNode.Id))
                {
                    DetectBackEdges(startNode);
                }
            }

            // Also check unvisited nodes (disconnected parts)
            foreach (var node in graph.Nodes.Where(n => !visited.Contains(n.Id)))
            {
                // Where is evaluated lazily, so a node reached by an earlier call in this loop is
                // filtered out and never explored twice.
                DetectBackEdges(node);
            }

            // Recursive DFS whose depth grows with the longest flow path. For A→B→C→A started at
            // A, the edge C→A finds A still on the path and is marked feedback; an edge to an
            // already finished node is not marked.
            void DetectBackEdges(LayoutNode node)
            {
                visited.Add(node.Id);
                recursionStack.Add(node.Id);

                // Association edges are excluded, but message and data flows still take part in
                // cycle detection.
                foreach (var edge in node.OutgoingEdges.Where(e => e.Type != EdgeType.Association))
                {
                    // Skip artifact associations — they don't participate in flow cycle detection
                    if (!visited.Contains(edge.Target.Id))
                    {
                        DetectBackEdges(edge.Target);
                    }
                    else if (recursionStack.Contains(edge.Target.Id))
                    {
                        // Back-edge detected
                        edge.IsFeedback = true;
                        feedbackEdges.Add(edge);
                    }
                }

                // Popping on exit means a node reached later through another path counts as
                // finished rather than as a loop.
                recursionStack.Remove(node.Id);
            }
        }

        /// <summary>
        /// Map BPMN step type to LayoutNode type.
        /// </summary>
        private NodeType MapStepTypeToNodeType(string stepType)
        {
            // Order matters: event prefixes are tested before the gateway substring, so
            // "startEvent" maps to StartEvent, and "exclusiveGateway" reaches the gateway test and
            // maps to Gateway.
            var normalized = stepType.ToLower();

            // BPMN event patterns: StartEvent, EndEvent, IntermediateEvent, BoundaryEvent
            if (normalized.StartsWith("startevent") || normalized.StartsWith("start_event"))
                return NodeType.StartEvent;
            if (normalized.StartsWith("endevent") || normalized.StartsWith("end_event"))
                return NodeType.EndEvent;
            if (normalized.StartsWith("intermediateevent") || normalized.StartsWith("intermediate_event"))
                return NodeType.IntermediateEvent;
            if (normalized.StartsWith("boundary"))
                return NodeType.IntermediateEvent; // Boundary events are intermediate event type

            // BPMN gateway patterns: ExclusiveGateway, ParallelGateway, etc
            if (normalized.Contains("gateway"))
                return NodeType.Gateway;

            // Exact lowercase names come last; an unrecognised type falls back to Task, and
            // "datastorage" shares DataObject with "dataobject".
            return normalized switch
            {
                "start" => NodeType.StartEvent,
                "end" => NodeType.EndEvent,
                "task" => NodeType.Task,
                "decision" or "gateway" => NodeType.Gateway,
                "subprocess" or "sub_process" => NodeType.SubProcess,
                "lane" => NodeType.Lane,
                "event" => NodeType.IntermediateEvent,
                "pool" or "horizontalroad" => NodeType.Pool,
                "dataobject" or "datastorage" => NodeType.DataObject,
                _ => NodeType.Task
            };
        }

        /// <summary>
        /// Map BPMN step type to BPMN element type string.
        /// ProcessMapDto now uses the same convention as the database notation templates.
        /// </summary>
        private string MapStepTypeToBpmnElement(string stepType)
        {
            var normalized = stepType.ToLower();

            // Container names match case-insensitively but return the constant's own casing,
            // unlike the lowercased results below.
            var matchedContainer = Enumerable.FirstOrDefault(
                BpmnElements.AllContainerElements,
                type => type.Equals(stepType, StringComparison.OrdinalIgnoreCase));
            if (matchedContainer is not null)
                return matchedContainer;

            // Names already in snake_case form are returned lowercased as they are, e.g.
            // "Start_Event_Timer" becomes "start_event_timer".
            if (normalized.StartsWith("start_event_") || normalized.StartsWith("end_event_") || normalized.StartsWith("intermediate_event_"))
                return normalized;

            if (normalized.StartsWith("startevent"))
            {
                // Index 10 skips the "startevent" prefix: "StartEventMessage" gives suffix
                // "message" and returns "start_event_message", while a bare "StartEvent" returns
                // "start_event_none".
                var suffix = normalized[10..];
                return string.IsNullOrEmpty(suffix) ? "start_event_none" : "start_event_" + suffix;
            }

            if (normalized.StartsWith("endevent"))
            {
                // Index 8 skips "endevent": "EndEventError" returns "end_event_error".
                var suffix = normalized[8..];
                return string.IsNullOrEmpty(suffix) ? "end_event_none" : "end_event_" + suffix;
            }

            if (normalized.StartsWith("intermediateevent"))
            {
                // Index 17 skips "intermediateevent", and the result is always a catch variant:
                // "IntermediateEventTimer" returns "intermediate_event_catch_timer".
                var suffix = normalized[17..];
                return string.IsNullOrEmpty(suffix) ? "intermediate_event_catch_none" : "intermediate_event_catch_" + suffix;
            }

            if (normalized.StartsWith("boundary_event") || normalized.StartsWith("boundary_non_interrupting"))
                return normalized;

            if (normalized.StartsWith("boundaryevent"))
            {
                var suffix = normalized[13..];
                // Index 13 skips "boundaryevent": "BoundaryEventTimer" returns
                // "boundary_event_timer".
                return string.IsNullOrEmpty(suffix) ? "boundary_event_none" : "boundary_event_" + suffix;
            }

            // Any name containing "gateway" is returned lowercased, e.g. "ExclusiveGateway"
            // becomes "exclusivegateway".
            if (normalized.Contains("gateway"))
                return normalized;

            // Fallback for plain names: "pool" and "lane" share horizontalRoad unless matched as a
            // container above, and an unknown type becomes "task".
            return normalized switch
            {
                "start" => "start_event_none",
                "end" => "end_event_none",
                "task" => "task",
                "decision" or "gateway" => "gateway_xor",
                "subprocess" or "sub_process" => "sub_process",
                "pool" or "lane" => "horizontalRoad",
                "usertask" => "userTask",
                "servicetask" => "serviceTask",
                "event" => "intermediate_event_catch_none",
                "horizontalroad" => "horizontalRoad",
                "dataobject" => "dataObject",
                "datastorage" => "dataStorage",
                _ => "task"
            };
        }


        /// <summary>
        /// Map connection type to edge type.
        /// </summary>
        private EdgeType MapConnectionTypeToEdgeType(string connectionType)
        {
            // Matching ignores case, and any unrecognised connection type becomes a sequence flow.
            return connectionType.ToLower() switch
            {
                "message" => EdgeType.MessageFlow,
                "association" => EdgeType.Association,
                "data" => EdgeType.DataFlow,
                _ => EdgeType.SequenceFlow
            };
        }
    }
}
