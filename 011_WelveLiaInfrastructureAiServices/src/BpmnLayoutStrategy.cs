/*
 * Turns a process map into a BPMN map. ApplyLayoutAsync builds a layout graph, positions it, and
 * hands the graph to ConvertToMapDto. Positioning uses either the normalization pipeline followed
 * by the grid engine, or the verified engine when the config asks for it. ConvertToMapDto maps
 * layout nodes to parent-relative nodes with resolved notation keys. It maps edges to connectors
 * whose waypoints are routed orthogonally around node boxes. One RoutingCorridors instance per
 * conversion makes later edges avoid running alongside earlier ones. When layout fails outside
 * verified mode, or the graph is empty, nodes and connectors come straight from the process steps.
 * Diagnostics snapshots are kept per instance and replaced on each layout call.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;
using WelveLia.Infrastructure.Ai.Services.Layout.Diagnostics;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using System.Numerics;

namespace WelveLia.Infrastructure.Ai.Services.Layout
{
    /// <summary>
    /// Stateful per instance: the snapshot list is rewritten by every ApplyLayoutAsync call, so
    /// both diagnostics getters describe whichever call ran last on this object.
    /// </summary>
    public class BpmnLayoutStrategy : INotationLayoutStrategy
    {
        /// <summary>
        /// Base stub length for routed connectors. RoutingCorridors.NextStubOffset shortens it by
        /// Spacing for each earlier use of the same handle point. The first use gets 60, the second
        /// 36, and the third and later get the floor of 12.
        /// </summary>
        const double ConnectorOffset = 60;
        /// <summary>
        /// The builder, grid engine and pipeline are created once and reused by every call. The
        /// verified engine is instead constructed fresh inside ApplyLayoutAsync.
        /// </summary>
        private readonly BpmnGraphBuilder _graphBuilder;
        private readonly BpmnGridLayoutEngine _layoutEngine;
        private readonly BpmnNormalizationPipeline _normalizationPipeline;
        private readonly ILogger<BpmnLayoutStrategy> _logger;
        /// <summary>
        /// Null unless diagnostics were enabled in the constructor. Every snapshot capture and
        /// export is skipped while it is null.
        /// </summary>
        private readonly LayoutDiagnostics? _diagnostics;
        /// <summary>
        /// Holds at most two entries per call: "Built" before layout and "Laid out" after it. It is
        /// cleared once BuildGraph returns, so a BuildGraph exception leaves the previous call's
        /// snapshots in place.
        /// </summary>
        private readonly List<LayoutDiagnostics.GraphSnapshot> _snapshots = new();

        /// <summary>
        /// Diagnostics are off by default. The optional naming service is only passed on to the
        /// default normalization pipeline.
        /// </summary>
        public BpmnLayoutStrategy(
            ILogger<BpmnLayoutStrategy> logger,
            IBoundaryEventNamingService? eventNamingService = null,
            bool enableDiagnostics = false)
        {
            _logger = logger;
            _graphBuilder = new BpmnGraphBuilder();
            _layoutEngine = new BpmnGridLayoutEngine();
            // The same logger instance is shared with the pipeline, so normalization messages are
            // logged under this class's category.
            _normalizationPipeline = BpmnNormalizationPipeline.CreateDefault(logger, eventNamingService);
            _diagnostics = enableDiagnostics ? new LayoutDiagnostics() : null;
        }

        public string NotationName => "BPMN";

        /// <summary>
        /// Gets detailed diagnostics about the last layout transformation.
        /// </summary>
        public string? GetLastLayoutDiagnostics()
        {
            // Needs both the "Built" and the "Laid out" snapshot. It returns null when diagnostics
            // are off, when the graph had no nodes, or when layout threw before the second
            // capture.
            if (_diagnostics == null || _snapshots.Count < 2)
                return null;

            // With two entries, first is the pre-layout graph and last is the post-layout graph,
            // so the report compares the graph before and after layout.
            var first = _snapshots.First();
            var last = _snapshots.Last();
            var comparison = _diagnostics.Compare(first, last);
            return _diagnostics.ExportComparisonReport(comparison);
        }

        /// <summary>
        /// Exports the current diagnostics snapshot to JSON.
        /// </summary>
        public string? ExportDiagnosticsJson()
        {
            // Works with a single snapshot. If layout threw after "Built" was captured, the export
            // shows the unpositioned graph.
            if (_diagnostics == null || !_snapshots.Any())
                return null;

            // Normally the "Laid out" snapshot; see the note above on failed layouts.
            var latest = _snapshots.Last();
            return _diagnostics.ExportToJson(latest);
        }



        /// <summary>
        /// Lays out processMap and converts the result to a map. A config with
        /// RequireVerifiedLayout skips normalization, uses BpmnVerifiedLayoutEngine and lets its
        /// failures through; otherwise a failure yields the map built from the step positions.
        /// </summary>
        public Task<MapDto> ApplyLayoutAsync(
            ProcessMapDto processMap,
            Dictionary<string, (int propId, NotationElementStyles styles)> notationElementPropByName,
            List<NotationConnector>? notationConnectors = null,
            BpmnLayoutConfig? config = null,
            CancellationToken ct = default)
        {
            // True only when a config is supplied and its flag is set. A null config always takes
            // the normalizing path.
            bool verified = config?.RequireVerifiedLayout == true;
            // One resolver per call is shared by the node, group and connector lookups of
            // whichever conversion runs, including the step-based one in the catch block.
            var identifiers = new LayoutIdentifierResolver(_logger);
            try
            {
                var graph = _graphBuilder.BuildGraph(processMap, config);
                // Cleared after BuildGraph succeeds, so a failed build does not wipe the last
                // successful call's diagnostics.
                _snapshots.Clear();
                // An empty graph skips layout entirely. ConvertToMapDto then sees zero nodes and
                // emits the step-based fallback map.
                if (graph.Nodes.Count > 0)
                {
                    if (_diagnostics != null) _snapshots.Add(_diagnostics.CaptureSnapshot(graph, "Built"));
                    // Only the verified engine and the normalization pipeline receive the
                    // cancellation token; the grid engine is called without it.
                    if (verified)
                        new BpmnVerifiedLayoutEngine().ApplyLayout(graph, ct);
                    else
                    {
                        // Normalization must run before the grid engine, because the engine
                        // positions the graph as normalization left it.
                        _normalizationPipeline.Normalize(graph, ct);
                        _layoutEngine.ApplyLayout(graph);
                    }
                    if (_diagnostics != null) _snapshots.Add(_diagnostics.CaptureSnapshot(graph, "Laid out"));
                }
                // The verified flag is forwarded so conversion uses the engine's own routing
                // points and rejects unconfigured element types instead of substituting "task".
                return Task.FromResult(ConvertToMapDto(processMap, graph, notationElementPropByName, notationConnectors!, identifiers, verified));
            }
            catch (Exception ex) when (!verified)
            {
                // Reached only outside verified mode. Any exception, including one from
                // ConvertToMapDto itself or a cancellation from ct, is logged and replaced by the
                // step-based map. In verified mode the same exceptions propagate to the caller.
                _logger.LogError(ex, "Failed to apply BPMN auto-layout for process: {ProcessName}", processMap.Name);
                // A null graph forces ConvertToMapDto into its fallback branch. That branch reads
                // only processMap and the connector styles.
                return Task.FromResult(ConvertToMapDto(processMap, null, notationElementPropByName, notationConnectors!, identifiers));
            }
        }

        /// <summary>
        /// Maps BPMN connection type strings to waypoint endpoint and edge type options.
        /// Returns (markerStart, markerEnd, lineStyle, edgeType).
        /// </summary>
        private static (string markerStart, string markerEnd, string lineStyle, string edgeType) GetBpmnConnectionOptions(string connectionType)
        {
            // A null type yields a null switch input and falls to the last arm. Matching is on the
            // lowercased string, so "DefaultSequenceFlow" reaches the crossed-start arm and
            // unknown names behave like "normal". The fourth value becomes the connector's Type,
            // not the EdgeType inside its data.
            return connectionType?.ToLower() switch
            {
                "normal" or "default" => ("line", "arrowclosed", "solid", "step"),
                "conditional" => ("rhomb", "arrowclosed", "solid", "step"),
                "message" => ("circle", "arrowEmpty", "dashed", "step"),
                "association" => ("line", "arrowLine", "dotted", "straight"),
                "datastorage" or "datastore" => ("line", "arrowLine", "dotted", "straight"),
                "defaultsequenceflow" => ("crossed", "arrowclosed", "solid", "step"),
                _ => ("line", "arrowclosed", "solid", "step")
            };
        }

        /// <summary>
        /// Maps string connection type to ConnectionType enum.
        /// </summary>
        private static ConnectionType? MapStringToConnectionType(string connectionType)
        {
            // Null and unrecognised names both give null. BuildConnectorData then borrows the
            // Default connector's style but still stores the null ConnectionType.
            return connectionType?.ToLower() switch
            {
                "normal" or "default" => ConnectionType.Default,
                "association" => ConnectionType.Association,
                "message" => ConnectionType.MessageFlow,
                "datastorage" or "datastore" => ConnectionType.DataStoreReference,
                "conditional" => ConnectionType.ConditionalSequenceFlow,
                "defaultsequenceflow" => ConnectionType.DefaultSequenceFlow,
                _ => null
            };
        }

        /// <summary>
        /// Builds MapConnectorDataDto from notation connectors.
        /// </summary>
        private static MapConnectorDataDto BuildConnectorData(
            string connectionType,
            List<NotationConnector> notationConnectors,
            string markerStart,
            string markerEnd,
            string lineStyle,
            List<MapConnectorPointDto>? points = null)
        {
            // Style lookup takes the first notation connector of the matched type, or of
            // ConnectionType.Default when the name is unrecognised. The initializer below
            // dereferences that style without a null check, so the list must contain a matching
            // connector.
            var enumType = MapStringToConnectionType(connectionType);
            var connectorStyle = enumType != null
                ? notationConnectors.FirstOrDefault(nc => nc.ConnectionType == enumType.Value)?.Style
                : notationConnectors.FirstOrDefault(nc => nc.ConnectionType == ConnectionType.Default)?.Style;

            // EdgeType is taken from the notation style, while the route shape chosen by
            // GetBpmnConnectionOptions goes on the outer connector. LabelPosition is fixed at 50.
            var data = new MapConnectorDataDto
            {
                Color = connectorStyle.LineColor,
                LineColor = connectorStyle.LineColor,
                FontSize = connectorStyle.FontSize,
                FontBold = connectorStyle.FontBold,
                FontItalic = connectorStyle.FontItalic,
                LabelPosition = 50,
                FontUnderline = connectorStyle.FontUnderline,
                FontStrikethrough = connectorStyle.FontStrikethrough,
                LabelBorderVisible = connectorStyle.LabelBorderVisible,
                LabelBorderColor = connectorStyle.LabelBorderColor,
                LabelBackgroundColor = connectorStyle.LabelBackgroundColor,
                EdgeType = connectorStyle.EdgeType,
                ConnectionType = enumType,
                MarkerStart = markerStart,
                MarkerMiddle = string.Empty,
                MarkerEnd = markerEnd,
                LineStyle = lineStyle,
                Points = points ?? new List<MapConnectorPointDto>(),
                Waypoints = points?.Select(p => new MapConnectorWaypointDto(p.X, p.Y, p.Index)).ToList() ?? new List<MapConnectorWaypointDto>(),
                Properties = new List<MapElementPropertyDto>()
            };

            return data;
        }

        /// <summary>
        /// Resolves an unknown BPMN element type from the LLM to a valid notation element key.
        /// Handles PascalCase (StartEvent), snake_case (start_event), partial terms ("event"),
        /// and common aliases so Phase-2 JSON from any LLM model renders correctly.
        /// </summary>
        private static string ResolveElementType(
            string originalType,
            Dictionary<string, (int shapeEnumValue, NotationElementStyles style)> validElements)
        {
            // Exact match (fast path)
            if (validElements.ContainsKey(originalType))
                return originalType;

            // Case-insensitive exact match
            var caseMatch = validElements.Keys.FirstOrDefault(
                k => string.Equals(k, originalType, StringComparison.OrdinalIgnoreCase));
            // A case-only difference is resolved to the configured key's own spelling. For
            // example, "Task" resolves to "task" when only "task" exists.
            if (caseMatch != null)
            {
                // Everything below only runs for names that match no key even ignoring case. Each
                // prefix branch falls through to the later checks when its candidate key is not
                // configured.
                return caseMatch;
            }
            // Normalize: lowercase for prefix matching
            var normalized = originalType.ToLowerInvariant();

            // Start event mapping
            if (normalized.StartsWith("startevent"))
            {
                // The remainder after the prefix becomes the event kind. "StartEventMessage"
                // lowercases to "starteventmessage", gives suffix "message", and becomes candidate
                // "start_event_message".
                var suffix = normalized.Substring("startevent".Length);
                // A bare "StartEvent" maps to the none-kind key.
                var candidate = string.IsNullOrEmpty(suffix) ? "start_event_none" : $"start_event_{suffix}";
                if (validElements.ContainsKey(candidate))
                    return candidate;
            }

            // End event mapping
            if (normalized.StartsWith("endevent"))
            {
                // Same scheme for end events: "EndEventTerminate" becomes "end_event_terminate",
                // and a bare "EndEvent" becomes "end_event_none".
                var suffix = normalized.Substring("endevent".Length);
                var candidate = string.IsNullOrEmpty(suffix) ? "end_event_none" : $"end_event_{suffix}";
                if (validElements.ContainsKey(candidate))
                    return candidate;
            }

            // Intermediate event mapping
            if (normalized.StartsWith("intermediateevent"))
            {
                // Catch variants are preferred. "IntermediateEventTimer" tries
                // "intermediate_event_catch_timer" before "intermediate_event_throw_timer".
                var suffix = normalized.Substring("intermediateevent".Length);
                var candidate = string.IsNullOrEmpty(suffix) ? "intermediate_event_catch_none" : $"intermediate_event_catch_{suffix}";
                if (validElements.ContainsKey(candidate))
                    return candidate;
                // The throw candidate is built from the raw suffix, so a bare "IntermediateEvent"
                // tries the catch-none key and then a throw key ending in an underscore.
                var throwCandidate = $"intermediate_event_throw_{suffix}";
                if (validElements.ContainsKey(throwCandidate))
                    return throwCandidate;
            }

            // Boundary event mapping
            if (normalized.StartsWith("boundaryevent"))
            {
                // No "none" default here: "BoundaryEventError" tries only "boundary_event_error".
                var suffix = normalized.Substring("boundaryevent".Length);
                var candidate = $"boundary_event_{suffix}";
                if (validElements.ContainsKey(candidate))
                    return candidate;
            }

            // Gateway mapping
            if (normalized.Contains("gateway") || normalized == "decision")
            {
                // Checks run in order, so a name holding several keywords takes the first match.
                // "ParallelEventGateway" becomes parallel, not event-based.
                if (normalized.Contains("parallel"))
                    return validElements.ContainsKey("gateway_parallel") ? "gateway_parallel" : "gateway_xor";
                // The " or" test needs a leading space, as in "inclusive or gateway". A
                // run-together "orgateway" does not match it.
                if (normalized.Contains("inclusive") || normalized.Contains(" or"))
                    return validElements.ContainsKey("gateway_or") ? "gateway_or" : "gateway_xor";
                if (normalized.Contains("event"))
                    return validElements.ContainsKey("gateway_eventbased") ? "gateway_eventbased" : "gateway_xor";
                if (normalized.Contains("complex"))
                    return validElements.ContainsKey("gateway_complex") ? "gateway_complex" : "gateway_xor";
                // Exclusive and unqualified gateways land here. The inner fallbacks above return
                // "gateway_xor" without checking that key, and ConvertToMapDto then replaces an
                // unconfigured key with "task".
                return validElements.ContainsKey("gateway_xor") ? "gateway_xor" : originalType;
            }

            // Task mapping
            if (normalized.Contains("task") || normalized == "activity")
            {
                // Any name containing "task" collapses to the generic key. For example, "UserTask"
                // becomes "task" even if a "user_task" key exists, because the snake-case step at
                // the end is never reached.
                return validElements.ContainsKey("task") ? "task" : originalType;
            }
            // Pool/Lane mapping
            if (normalized.Contains("pool") || normalized.Contains("lane") || normalized.Contains("road"))
            {
                // Pools, lanes and roads share the road keys. Only the word "vertical" selects the
                // vertical variant; every other match becomes "horizontalRoad".
                if (normalized.Contains("vertical"))
                    return validElements.ContainsKey("verticalRoad") ? "verticalRoad" : originalType;
                return validElements.ContainsKey("horizontalRoad") ? "horizontalRoad" : originalType;
            }

            // Data Storage mapping (BPMN 2.0.2)
            if (normalized.Contains("datastor"))
            {
                // The stem "datastor" covers both "datastore" and "datastorage" spellings.
                return validElements.ContainsKey("dataStorage") ? "dataStorage" : originalType;
            }

            // Data Object mapping (BPMN 2.0.2)
            if (normalized.Contains("dataobj") || normalized.Contains("data_obj"))
            {
                // Matches both the run-together and the underscored spelling.
                return validElements.ContainsKey("dataObject") ? "dataObject" : originalType;
            }

            // SubProcess variants mapping
            if (normalized.Contains("subprocess") || normalized.Contains("sub_process"))
            {
                // "collapsed" is tested before "event", so "CollapsedEventSubProcess" resolves to
                // the collapsed key.
                if (normalized.Contains("collapsed"))
                    return validElements.ContainsKey("sub_process_collapsed") ? "sub_process_collapsed" : originalType;
                if (normalized.Contains("event"))
                    return validElements.ContainsKey("event_sub_process") ? "event_sub_process" : originalType;
                return validElements.ContainsKey("sub_process") ? "sub_process" : originalType;
            }

            // Convert PascalCase to snake_case as last resort: StartEvent → start_event
            var snakeCase = CamelToSnakeCase(originalType);
            // Reached only when no keyword branch returned. For example, "IntermediateThrowEvent"
            // becomes "intermediate_throw_event". The inequality skips a lookup that the
            // exact-match check already did.
            if (snakeCase != originalType && validElements.ContainsKey(snakeCase))
                return snakeCase;
            // An unresolved name is returned unchanged. The caller decides whether that means
            // fallback to "task" or an exception.
            return originalType;
        }

        /// <summary>
        /// Converts PascalCase/camelCase to snake_case: "StartEvent" → "start_event", "datastorage" → "datastorage"
        /// </summary>
        private static string CamelToSnakeCase(string input)
        {
            // Null and empty input are returned as they are, so the caller's comparison and lookup
            // still run safely on an empty string.
            if (string.IsNullOrEmpty(input))
                return input;

            var result = new System.Text.StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Every capital after the first character gets its own underscore. "XORGateway"
                // becomes "x_o_r_gateway", and "Start_Event" becomes "start__event" with a doubled
                // underscore.
                if (char.IsUpper(c) && i > 0)
                {
                    result.Append('_');
                    result.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    // The first character and all other characters are only lowercased, so a
                    // leading capital never produces a leading underscore.
                    result.Append(char.ToLowerInvariant(c));
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Two branches. With a non-empty graph, layout nodes and edges become map nodes and
        /// connectors. Otherwise the process steps and connections are copied with default sizes.
        /// Both branches then pass through PlaceGatewayLabels.
        /// </summary>
        private MapDto ConvertToMapDto(ProcessMapDto processMap, LayoutGraph? graph,
            Dictionary<string, (int shapeEnumValue, NotationElementStyles style)> notationElementPropByName,
            List<NotationConnector> notationConnectors,
            LayoutIdentifierResolver identifiers, bool useVerifiedRoutes = false)
        {
            var nodes = new List<MapNodeDto>();
            var connectors = new List<MapConnectorDto>();

            // Positions and routes come from the graph only in this branch. The else branch never
            // looks at the graph.
            if (graph != null && graph.Nodes != null && graph.Nodes.Count > 0)
            {
                // Dummy nodes are layout helpers and are not emitted. Edges touching them are
                // filtered out below as well.
                foreach (var layoutNode in graph.Nodes.Where(n => !n.IsDummy))
                {
                    string resolvedType;
                    if (!useVerifiedRoutes)
                    {
                        // Outside verified mode, fuzzy name resolution lets loosely named element
                        // types still find a configured shape.
                        resolvedType = ResolveElementType(layoutNode.BpmnElementType, notationElementPropByName);
                    }
                    else
                    {
                        // Verified mode allows only a case-insensitive exact key match. No
                        // aliasing or snake-case guessing is done.
                        resolvedType = notationElementPropByName.Keys.FirstOrDefault(key => string.Equals(key, layoutNode.BpmnElementType, StringComparison.OrdinalIgnoreCase)) ?? layoutNode.BpmnElementType;
                    }

                    if (!notationElementPropByName.TryGetValue(resolvedType, out var elementProposition))
                    {
                        // In verified mode an unknown type aborts the conversion. ApplyLayoutAsync
                        // does not catch this in that mode.
                        if (useVerifiedRoutes)
                            throw new InvalidOperationException($"BPMN notation element is not configured: {layoutNode.BpmnElementType}");
                        _logger.LogWarning("Unknown BPMN element type: {OriginalType} (resolved: {ResolvedType}), using fallback 'task'",
                            layoutNode.BpmnElementType, resolvedType);
                        // The fallback needs a "task" key. Without one the indexer throws, and
                        // ApplyLayoutAsync turns that into the step-based map.
                        resolvedType = "task";
                        elementProposition = notationElementPropByName["task"];
                    }
                    else if (resolvedType != layoutNode.BpmnElementType)
                    {
                        // Only logged when resolution changed the name, so a direct match produces
                        // no log entry.
                        _logger.LogInformation("Auto-resolved BPMN element type: {OriginalType} → {ResolvedType}",
                            layoutNode.BpmnElementType, resolvedType);
                    }

                    var style = elementProposition.style;
                    // Layout coordinates are absolute. They are turned into offsets from the
                    // parent below.
                    double localX = layoutNode.X;
                    double localY = layoutNode.Y;

                    // Border-attached events keep their original parent identity.
                    var parent = layoutNode.IsBorderAttached
                        ? (layoutNode.HostNode ?? layoutNode.ParentNode)
                        : layoutNode.ParentNode;
                    // With no parent node, the group id from the layout is still used as ParentId,
                    // but the position stays absolute because nothing is subtracted.
                    string? parentId = parent?.Id ?? layoutNode.GroupId;
                    if (parent != null)
                    {
                        // Example: a node at (300, 220) inside a parent at (100, 200) is stored at
                        // (200, 20). A border event is measured from its host instead of its
                        // structural parent.
                        localX -= parent.X;
                        localY -= parent.Y;
                    }
                    // ParentId and Data.GroupId come from the same ResolveGroup result. Size and
                    // styling are written both on the node and in its Style and Data blocks.
                    nodes.Add(new MapNodeDto
                    {
                        Id = identifiers.ResolveNode(layoutNode.Id, $"layout-node:{layoutNode.BpmnElementType}"),
                        Position = new MapNodePositionDto { X = localX, Y = localY },
                        Type = resolvedType,
                        ParentId = identifiers.ResolveGroup(parentId)?.ToString(),
                        Width = layoutNode.Width,
                        Height = layoutNode.Height,
                        Style = new MapNodeStyleDto
                        {
                            Width = layoutNode.Width,
                            Height = layoutNode.Height,
                            TextColor = style.TextColor,
                            FillColor = style.FillColor,
                            BorderDashed = style.BorderDashed,
                            BorderColor = style.BorderColor,
                            FontSize = style.FontSize,
                            FontBold = style.FontBold,
                            FontItalic = style.FontItalic,
                            FontUnderline = style.FontUnderline,
                            FontStrikethrough = style.FontStrikethrough
                        },
                        Data = new MapNodeDataDto
                        {
                            Markers = new List<NotationElementMarkerType>(),
                            Label = layoutNode.Label,
                            LabelPlacement = layoutNode.LabelPlacement,
                            GroupId = identifiers.ResolveGroup(parentId),
                            Styling = new NodeStylingDto
                            {
                                TextColor = style.TextColor,
                                FillColor = style.FillColor,
                                BorderDashed = style.BorderDashed,
                                BorderColor = style.BorderColor,
                                FontSize = style.FontSize,
                                FontBold = style.FontBold,
                                FontItalic = style.FontItalic,
                                FontUnderline = style.FontUnderline,
                                FontStrikethrough = style.FontStrikethrough
                            },
                        }
                    });
                }

                // Handle pairs are computed once for the whole graph before any edge is routed.
                // The routed branch below looks up each edge's pair by the edge itself.
                var connectionHandles = BpmnConnectionHandleResolver.Resolve(graph);
                // Shared by every edge of this conversion. Routes reserved by earlier edges in
                // graph.Edges order raise the cost of later routes that would run alongside them.
                var corridors = new RoutingCorridors();
                foreach (var edge in graph.Edges.Where(e => !e.Source.IsDummy && !e.Target.IsDummy))
                {
                    // A missing property means "normal". A present but null value passes null on,
                    // which GetBpmnConnectionOptions and the style lookup both treat as the
                    // default.
                    var connectionType = edge.Properties.TryGetValue("connectionType", out var value)
                        ? value?.ToString() : "normal";
                    // The condition text becomes the connector label, and is empty when absent or
                    // null.
                    var condition = edge.Properties.TryGetValue("condition", out var cond)
                        ? cond?.ToString() ?? string.Empty : string.Empty;


                    // Verified mode trusts the engine's routing points as they are, with indices
                    // 0..n-1. It uses fixed handle numbers 4 and 7 and resolves the connector id
                    // through the resolver. It never touches the routing corridors.
                    if (useVerifiedRoutes)
                    {
                        var (markerStart, markerEnd, lineStyle, edgeType) = GetBpmnConnectionOptions(connectionType);
                        var verifiedWaypoints = edge.RoutingPoints.Select((p, index) => new MapConnectorPointDto((float)p.X, (float)p.Y, index)).ToList();
                        const int verifiedSourceHandleId = 4;
                        const int verifiedTargetHandleId = 7;
                        var verifiedSourceHandle = HandleHelper.FormatHandleId(verifiedSourceHandleId, HandleHelper.HandleType.Source);
                        var verifiedTargetHandle = HandleHelper.FormatHandleId(verifiedTargetHandleId, HandleHelper.HandleType.Target);
                        connectors.Add(new MapConnectorDto
                        {
                            Id = identifiers.ResolveConnector(edge.Id, "connector"),
                            Source = identifiers.ResolveNode(edge.Source.Id, "connector-source"),
                            Target = identifiers.ResolveNode(edge.Target.Id, "connector-target"),
                            Type = edgeType,
                            Label = condition,
                            Data = BuildConnectorData(connectionType, notationConnectors, markerStart, markerEnd, lineStyle, verifiedWaypoints) with
                            {
                                SourceAnchor = ConnectorAnchors.FromLegacyHandle(verifiedSourceHandle),
                                TargetAnchor = ConnectorAnchors.FromLegacyHandle(verifiedTargetHandle)
                            }
                        });
                        // Skips the handle lookup and routing below, so verified connectors never
                        // reserve corridor space.
                        continue;
                    }

                    var (sourceMarkerStart, sourceMarkerEnd, sourceLineStyle, sourceEdgeType) = GetBpmnConnectionOptions(connectionType);
                    // The indexer throws if the resolver returned no entry for this edge. That
                    // error reaches ApplyLayoutAsync's catch.
                    var (sourceHandleId, targetHandleId) = connectionHandles[edge];
                    var sourceHandle = HandleHelper.FormatHandleId(sourceHandleId, HandleHelper.HandleType.Source);
                    var targetHandle = HandleHelper.FormatHandleId(targetHandleId, HandleHelper.HandleType.Target);
                    // An empty list here means a clear straight line between the two handles.
                    var waypoints = CalculateWaypoints(edge, sourceHandleId, targetHandleId, graph.Nodes, corridors);

                    connectors.Add(new MapConnectorDto
                    {
                        Id = Guid.NewGuid(),
                        Source = identifiers.ResolveNode(edge.Source.Id, "connector-source"),
                        Target = identifiers.ResolveNode(edge.Target.Id, "connector-target"),
                        Type = sourceEdgeType,
                        Label = condition,
                        Data = BuildConnectorData(connectionType, notationConnectors, sourceMarkerStart, sourceMarkerEnd, sourceLineStyle, waypoints) with
                        {
                            SourceAnchor = ConnectorAnchors.FromLegacyHandle(sourceHandle),
                            TargetAnchor = ConnectorAnchors.FromLegacyHandle(targetHandle)
                        }
                    });
                }
            }
            else // fallback
            {
                // Step-based map: every step becomes a plain "task". Missing positions default to
                // (0, 0) and 120 by 60. ParentId is the raw step group id, not passed through the
                // resolver.
                foreach (var step in processMap.Steps)
                {
                    nodes.Add(new MapNodeDto
                    {
                        Id = identifiers.ResolveNode(step.Id, "process-step"),
                        Position = new MapNodePositionDto { X = step.Position?.X ?? 0, Y = step.Position?.Y ?? 0 },
                        Type = "task",
                        ParentId = step.GroupId?.ToString(),
                        Width = step.Position?.Width ?? 120,
                        Height = step.Position?.Height ?? 60,
                        Style = new MapNodeStyleDto { Width = step.Position?.Width ?? 120, Height = step.Position?.Height ?? 60 },
                        Data = new MapNodeDataDto { Markers = new List<NotationElementMarkerType>() }
                    });
                }

                // Fallback connectors carry no waypoints and no label, and they attach at the top
                // centre of both ends.
                foreach (var conn in processMap.Connections)
                {
                    var (markerStart, markerEnd, lineStyle, edgeType) = GetBpmnConnectionOptions(conn.Type);

                    connectors.Add(new MapConnectorDto
                    {
                        Id = Guid.NewGuid(),
                        Source = identifiers.ResolveNode(conn.FromStepId, "process-connection-source"),
                        Target = identifiers.ResolveNode(conn.ToStepId, "process-connection-target"),
                        Type = edgeType,
                        Data = BuildConnectorData(conn.Type, notationConnectors, markerStart, markerEnd, lineStyle) with
                        {
                            SourceAnchor = ConnectorAnchors.TopCenter,
                            TargetAnchor = ConnectorAnchors.TopCenter
                        }
                    });
                }
            }

            // Runs for both branches. Step-based nodes are all of type "task" and have no label,
            // so it only changes layout-derived gateways.
            PlaceGatewayLabels(nodes, connectors);

            // Each conversion gets a new map id, an empty branch id, level 1 and the current UTC
            // time.
            return new MapDto
            {
                MapId = Guid.NewGuid(),
                BranchId = Guid.Empty,
                Title = processMap.Name,
                Notation = "bpmn",
                Level = 1,
                Nodes = nodes,
                Connectors = connectors,
                Callouts = new List<MapCalloutDto>(),
                CalloutConnectors = new List<MapCalloutConnectorDto>(),
                LastUpdatedAt = DateTimeOffset.UtcNow
            };
        }
        /// <summary>
        /// Moves a labelled gateway's caption away from where its connectors attach. A gateway with
        /// connectors only at the bottom (RelY 1.0) gets a top label. One with connectors only at
        /// the top (RelY 0.0) gets a bottom label. Having both or neither leaves the placement from
        /// layout unchanged.
        /// </summary>
        private static void PlaceGatewayLabels(
            List<MapNodeDto> nodes,
            List<MapConnectorDto> connectors)
        {
            // Each connector contributes its source anchor under its source id and its target
            // anchor under its target id. A node that no connector touches gets an empty group
            // from the lookup rather than an error.
            var anchorsByNode = connectors
                .SelectMany(connector => new[]
                {
            (connector.Source, connector.Data?.SourceAnchor),
            (connector.Target, connector.Data?.TargetAnchor)
                })
                .ToLookup(endpoint => endpoint.Item1, endpoint => endpoint.Item2);

            foreach (var gateway in nodes.Where(node =>
                node.Type.StartsWith("gateway", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(node.Data.Label)))
            {
                var anchors = anchorsByNode[gateway.Id];
                // The RelY comparisons are exact, so an anchor at, say, RelY 0.5 counts as neither
                // top nor bottom.
                bool hasBottom = anchors.Any(anchor => anchor?.RelY == 1.0);
                bool hasTop = anchors.Any(anchor => anchor?.RelY == 0.0);

                if (hasBottom && !hasTop)
                    gateway.Data.LabelPlacement = LabelPlacementType.Top;
                else if (hasTop && !hasBottom)
                    gateway.Data.LabelPlacement = LabelPlacementType.Bottom;
            }
        }
        /// <summary>
        /// Produces the polyline for one connector in absolute graph coordinates: start handle,
        /// optional source stub, bends from BuildOrthogonalPath, optional target stub, end handle.
        /// It returns an empty list when a clear straight line is possible. Every path, straight or
        /// not, is reserved in the shared corridors.
        /// </summary>
        private List<MapConnectorPointDto> CalculateWaypoints(LayoutEdge edge, int sourceHandleId, int targetHandleId, List<LayoutNode> allNodes, RoutingCorridors corridors)
        {
            var start = HandleHelper.GetConnectorPoint(edge.Source.X, edge.Source.Y, edge.Source.Width, edge.Source.Height, sourceHandleId);
            var end = HandleHelper.GetConnectorPoint(edge.Target.X, edge.Target.Y, edge.Target.Width, edge.Target.Height, targetHandleId);
            var sourceSide = HandleHelper.GetHandlePosition(sourceHandleId, HandleHelper.HandleType.Source);
            var targetSide = HandleHelper.GetHandlePosition(targetHandleId, HandleHelper.HandleType.Target);

            // Containers that enclose either endpoint are dropped from the obstacle list, so a
            // connector may cross its own lane or pool. The endpoints themselves are then put back
            // in.
            var excludedContainerIds = new HashSet<string>();
            ExcludeRoutingContainers(edge.Source, excludedContainerIds);
            ExcludeRoutingContainers(edge.Target, excludedContainerIds);
            excludedContainerIds.Remove(edge.Source.Id);
            excludedContainerIds.Remove(edge.Target.Id);
            // Obstacles are every non-dummy node not excluded above, which normally includes the
            // source and target boxes.
            var obstacles = allNodes.Where(node => !node.IsDummy && !excludedContainerIds.Contains(node.Id)).ToList();
            // The straight-line test ignores the endpoints, because a segment starting on a node's
            // border always touches its padded box.
            var endpointObstacles = obstacles.Where(node => node.Id != edge.Source.Id && node.Id != edge.Target.Id).ToList();

            // A connection may exit one side and return to the opposite side. Keep
            // connectors clear, but never replace a feedback loop with a straight
            // line through the flow direction.
            if (!edge.IsFeedback &&
                IsAxisAligned(start, end) &&
                corridors.OverlapCost(new[] { start, end }) == 0 &&
                IsOutward(start, end, sourceSide) &&
                IsOutward(end, start, targetSide) &&
                !CheckLineIntersectsNodes((float)start.X, (float)start.Y, (float)end.X, (float)end.Y, endpointObstacles))
            {
                // A straight connection is still reserved, so later routes avoid running parallel
                // to it. It does not consume a port use, because NextStubOffset is not called on
                // this path.
                corridors.Reserve(new[] { start, end });
                return new List<MapConnectorPointDto>();
            }

            // Each stub may not enter any node other than its own endpoint. Using the target's
            // list for the source stub stops a short stub from reaching into the target.
            var sourceObstacles = obstacles.Where(node => node.Id != edge.Source.Id).ToList();
            var targetObstacles = obstacles.Where(node => node.Id != edge.Target.Id).ToList();
            // NextStubOffset is called once per routed endpoint, so connectors sharing a handle
            // point get stubs of 60, 36 and then 12.
            var roughStart = GetClearOffsetPoint(start, sourceSide, sourceObstacles, corridors.NextStubOffset(start));
            var roughEnd = GetClearOffsetPoint(end, targetSide, targetObstacles, corridors.NextStubOffset(end));

            var allPoints = new List<MapConnectorPointDto>();
            int pointIndex = 0;

            allPoints.Add(ToDto(start, pointIndex++));
            // A stub point within 0.001 of its handle would duplicate that point, so it is left
            // out.
            if (!AreSame(roughStart, start))
            {
                allPoints.Add(ToDto(roughStart, pointIndex++));
            }

            // The bends join the two stub tips, not the handles, so the first and last segments
            // always leave straight out of the node sides.
            foreach (var p in BuildOrthogonalPath(roughStart, roughEnd, obstacles, corridors))
            {
                allPoints.Add(ToDto(p, pointIndex++));
            }

            if (!AreSame(roughEnd, end))
            {
                allPoints.Add(ToDto(roughEnd, pointIndex++));
            }
            // Indices run consecutively over every emitted point. The last point reuses the
            // counter without incrementing it.
            allPoints.Add(ToDto(end, pointIndex));
            // The whole polyline, stubs included, is reserved. This also raises RouteCount, which
            // adds one more outer channel ring for the next edge.
            corridors.Reserve(allPoints.Select(point => new HandleHelper.Point { X = point.X, Y = point.Y }).ToList());
            return allPoints;
        }

        /// <summary>
        /// True when the other point lies on or beyond the handle's side, with Y growing downward.
        /// For example, a Top handle at Y 100 accepts Y 40 but rejects Y 160. Any side other than
        /// Top, Bottom or Left is treated as Right.
        /// </summary>
        private static bool IsOutward(
            HandleHelper.Point origin,
            HandleHelper.Point other,
            HandleHelper.HandlePosition side) => side switch
            {
                HandleHelper.HandlePosition.Top => other.Y <= origin.Y,
                HandleHelper.HandlePosition.Bottom => other.Y >= origin.Y,
                HandleHelper.HandlePosition.Left => other.X <= origin.X,
                _ => other.X >= origin.X,
            };

        /// <summary>
        /// Collects the enclosing containers of a node (and of a border event's host)
        /// that connectors leaving or entering the node may cross.
        /// </summary>
        private static void ExcludeRoutingContainers(LayoutNode node, HashSet<string> excludedContainerIds)
        {
            // For a border event, the host is its HostNode, or its ParentNode when no host is set.
            // Non-border nodes have no host.
            var boundaryHost = node.IsBorderAttached
                ? node.HostNode ?? node.ParentNode
                : null;

            // Both ancestor chains are walked: the node's own chain and the chain above the host.
            // A shared upper part is visited once thanks to seenAncestors.
            var ancestors = new Stack<LayoutNode>();
            if (node.ParentNode != null) ancestors.Push(node.ParentNode);
            if (boundaryHost?.ParentNode != null) ancestors.Push(boundaryHost.ParentNode);

            var seenAncestors = new HashSet<string>();
            while (ancestors.TryPop(out var ancestor))
            {
                if (!seenAncestors.Add(ancestor.Id)) continue;

                // A border event's host stays an obstacle unless it is a horizon band.
                bool isHorizon = ancestor.Type is NodeType.HorizonRow or NodeType.HorizonColumn;
                // The host box is kept as an obstacle even when it is the event's own ParentNode,
                // unless it is a horizon band. Any other container, lane or horizon band on the
                // way up is excluded.
                if ((ancestor.Id != boundaryHost?.Id || isHorizon) &&
                    (ancestor.IsContainer || ancestor.Type is NodeType.Lane or NodeType.HorizonRow or NodeType.HorizonColumn))
                    excludedContainerIds.Add(ancestor.Id);

                // The walk climbs to the top of each chain, so all enclosing levels are
                // considered, not just the direct parent.
                if (ancestor.ParentNode != null) ancestors.Push(ancestor.ParentNode);
            }
        }

        /// <summary>
        /// Halves the stub offset until the initial stub leaves all nodes.
        /// This keeps the visible stem straight without letting it enter a target.
        /// </summary>
        private HandleHelper.Point GetClearOffsetPoint(
            HandleHelper.Point origin,
            HandleHelper.HandlePosition direction,
            List<LayoutNode> obstacles,
            double offset)
        {
            // Example: with offset 60 blocked, the loop tries 30, 15, 7.5, 3.75 and 1.875. If all
            // are blocked, offset becomes 0.9375, the loop ends, and that stub is returned without
            // being tested.
            while (offset > 1)
            {
                var candidate = HandleHelper.OffsetPoint(origin, direction, offset);
                if (!CheckLineIntersectsNodes((float)origin.X, (float)origin.Y, (float)candidate.X, (float)candidate.Y, obstacles))
                    return candidate;
                offset /= 2;
            }

            return HandleHelper.OffsetPoint(origin, direction, offset);
        }

        /// <summary>
        /// Tolerance of 0.001 in both axes. It is shared with the corridor logic so that stub, path
        /// and reservation all agree on what a repeated point is.
        /// </summary>
        private static bool AreSame(HandleHelper.Point a, HandleHelper.Point b) =>
            Math.Abs(a.X - b.X) < 0.001 && Math.Abs(a.Y - b.Y) < 0.001;

        /// <summary>
        /// True when the points share an X or a Y, meaning one horizontal or vertical segment can
        /// join them.
        /// </summary>
        private static bool IsAxisAligned(HandleHelper.Point a, HandleHelper.Point b) =>
            Math.Abs(a.X - b.X) < 0.001 || Math.Abs(a.Y - b.Y) < 0.001;

        /// <summary>
        /// Returns only the intermediate bend points between start and end, never start or end
        /// themselves. An empty result means a direct segment, either because it is clear or
        /// because no candidate passed.
        /// </summary>
        private List<HandleHelper.Point> BuildOrthogonalPath(
            HandleHelper.Point start,
            HandleHelper.Point end,
            List<LayoutNode> obstacles,
            RoutingCorridors corridors)
        {
            // Coincident stub tips need no bends.
            if (AreSame(start, end)) return new List<HandleHelper.Point>();

            // A straight segment is accepted only if it is axis-aligned, overlaps no reserved
            // corridor and crosses no obstacle.
            if (IsAxisAligned(start, end) && corridors.OverlapCost(new[] { start, end }) == 0 &&
                !CheckLineIntersectsNodes(
                    (float)start.X,
                    (float)start.Y,
                    (float)end.X,
                    (float)end.Y,
                    obstacles))
            {
                return new List<HandleHelper.Point>();
            }

            // Candidates are finite and deterministic. They cover straight, L, Z, and
            // simple U routes around the source/target box cluster.
            var candidates = new List<HandleHelper.Point[]>();
            // When the target lies left of the source, U routes over and under the obstacle box
            // are tried before the L and Z shapes, so backward flows tend to wrap around the
            // diagram.
            if (end.X < start.X && obstacles.Count > 0)
            {
                var top = obstacles.Min(node => node.Y) - 80;
                var bottom = obstacles.Max(node => node.Y + node.Height) + 80;
                candidates.Add(new[] { new HandleHelper.Point { X = start.X, Y = top }, new HandleHelper.Point { X = end.X, Y = top } });
                candidates.Add(new[] { new HandleHelper.Point { X = start.X, Y = bottom }, new HandleHelper.Point { X = end.X, Y = bottom } });
            }
            // Two L routes: horizontal first, then vertical first.
            candidates.Add(new[] { new HandleHelper.Point { X = end.X, Y = start.Y } });
            candidates.Add(new[] { new HandleHelper.Point { X = start.X, Y = end.Y } });
            // Z route with its vertical jog 100 units from the start toward the target, or to the
            // right when both share an X. Example: start (200, 100), end (500, 300) gives bends
            // (300, 100) and (300, 300).
            var sourceStubDirection = Math.Sign(end.X - start.X);
            if (sourceStubDirection == 0) sourceStubDirection = 1;
            var sourceStubX = start.X + sourceStubDirection * 100;
            candidates.Add(new[] { new HandleHelper.Point { X = sourceStubX, Y = start.Y }, new HandleHelper.Point { X = sourceStubX, Y = end.Y } });
            // U routes around the bounding box of all obstacles, padded by 80, on each of the four
            // sides.
            if (obstacles.Count > 0)
            {
                var top = obstacles.Min(node => node.Y) - 80;
                var bottom = obstacles.Max(node => node.Y + node.Height) + 80;
                var left = obstacles.Min(node => node.X) - 80;
                var right = obstacles.Max(node => node.X + node.Width) + 80;
                candidates.Add(new[] { new HandleHelper.Point { X = start.X, Y = top }, new HandleHelper.Point { X = end.X, Y = top } });
                candidates.Add(new[] { new HandleHelper.Point { X = start.X, Y = bottom }, new HandleHelper.Point { X = end.X, Y = bottom } });
                candidates.Add(new[] { new HandleHelper.Point { X = left, Y = start.Y }, new HandleHelper.Point { X = left, Y = end.Y } });
                candidates.Add(new[] { new HandleHelper.Point { X = right, Y = start.Y }, new HandleHelper.Point { X = right, Y = end.Y } });
            }

            // Channel corridors are generated lazily, one more ring than there are
            // reserved routes, and are only tried after the fixed candidates.
            IEnumerable<HandleHelper.Point[]> Candidates()
            {
                // Without obstacles there are no rings to build, and only the fixed candidates
                // above are tried.
                if (obstacles.Count == 0) yield break;
                var top = obstacles.Min(node => node.Y) - 80;
                var bottom = obstacles.Max(node => node.Y + node.Height) + 80;
                var left = obstacles.Min(node => node.X) - 80;
                var right = obstacles.Max(node => node.X + node.Width) + 80;
                // With no reserved routes there is one ring at 24 units beyond the padded box.
                // With three reserved routes there are four rings, at 24, 48, 72 and 96.
                for (int channel = 1; channel <= corridors.RouteCount + 1; channel++)
                {
                    // Each ring yields four U routes and sixteen Z routes: two source signs, times
                    // two target signs, times two horizontal plus two vertical channels. That
                    // makes twenty candidates per ring, in this fixed order.
                    var offset = channel * RoutingCorridors.Spacing;
                    yield return new[]
                    {
                        new HandleHelper.Point { X = start.X, Y = top - offset },
                        new HandleHelper.Point { X = end.X, Y = top - offset }
                    };
                    yield return new[]
                    {
                        new HandleHelper.Point { X = start.X, Y = bottom + offset },
                        new HandleHelper.Point { X = end.X, Y = bottom + offset }
                    };
                    yield return new[]
                    {
                        new HandleHelper.Point { X = left - offset, Y = start.Y },
                        new HandleHelper.Point { X = left - offset, Y = end.Y }
                    };
                    yield return new[]
                    {
                        new HandleHelper.Point { X = right + offset, Y = start.Y },
                        new HandleHelper.Point { X = right + offset, Y = end.Y }
                    };

                    // Two-bend Z corridors. The XL avoids the unsafe direct X=start.X /
                    // X=end.X ports, preventing long vertical runs through boxes.
                    foreach (var sourceSign in new[] { -1, 1 })
                        foreach (var targetSign in new[] { -1, 1 })
                        {
                            // Horizontal-channel Z: step sideways from the start by the ring
                            // offset, go to the channel above or below the box, cross, and return
                            // at the target-side X.
                            var sourceX = start.X + sourceSign * offset;
                            var targetX = end.X + targetSign * offset;
                            foreach (var horizontalChannel in new[] { top - offset, bottom + offset })
                                yield return new[]
                                {
                                    new HandleHelper.Point { X = sourceX, Y = start.Y },
                                    new HandleHelper.Point { X = sourceX, Y = horizontalChannel },
                                    new HandleHelper.Point { X = targetX, Y = horizontalChannel },
                                    new HandleHelper.Point { X = targetX, Y = end.Y }
                                };

                            // Vertical-channel Z: the same idea rotated. Step up or down from each
                            // end, then cross through the channel left or right of the box.
                            var sourceY = start.Y + sourceSign * offset;
                            var targetY = end.Y + targetSign * offset;
                            foreach (var verticalChannel in new[] { left - offset, right + offset })
                                yield return new[]
                                {
                                    new HandleHelper.Point { X = start.X, Y = sourceY },
                                    new HandleHelper.Point { X = verticalChannel, Y = sourceY },
                                    new HandleHelper.Point { X = verticalChannel, Y = targetY },
                                    new HandleHelper.Point { X = end.X, Y = targetY }
                                };
                        }
                }
            }

            // First choose the lowest shared-lane congestion. Among equally isolated
            // routes, keep the earlier, simpler candidate.
            HandleHelper.Point[]? best = null;
            // Any valid candidate beats the initial infinity, so the first candidate that crosses
            // no obstacle is always kept until a cheaper one appears.
            var bestOverlap = double.PositiveInfinity;
            foreach (var candidate in candidates.Concat(Candidates()))
            {
                var polyline = new List<HandleHelper.Point> { start };
                polyline.AddRange(candidate);
                polyline.Add(end);
                // Start and end are added around each candidate so that the stub-to-bend segments
                // are collision-checked too.
                if (polyline.Zip(polyline.Skip(1)).Any(segment => CheckLineIntersectsNodes(
                    (float)segment.First.X,
                    (float)segment.First.Y,
                    (float)segment.Second.X,
                    (float)segment.Second.Y,
                    obstacles)))
                {
                    continue;
                }
                var overlap = corridors.OverlapCost(polyline);
                // A strict comparison keeps the earlier candidate on ties, and the fixed shapes
                // come before the rings.
                if (overlap >= bestOverlap) continue;
                bestOverlap = overlap;
                best = candidate;
                // A zero-overlap route cannot be beaten, so the search stops there. This also
                // avoids generating the remaining lazy rings.
                if (overlap == 0) break;
            }
            // If every candidate crossed a node, no bends are returned and the stubs are joined
            // directly. Bends that coincide with start or end, for example a U channel at start.Y,
            // are dropped.
            return (best ?? Array.Empty<HandleHelper.Point>()).Where(point => !AreSame(point, start) && !AreSame(point, end)).ToList();
        }

        /// <summary>
        /// Per-conversion memory of routed paths. It records the segments that have been reserved,
        /// how often each handle point has issued a stub, and how many routes were reserved.
        /// </summary>
        private sealed class RoutingCorridors
        {
            /// <summary>
            /// Parallel segments closer than this count as sharing a lane. It is also the step
            /// between channel rings and between successive stub lengths at one port.
            /// </summary>
            public const double Spacing = 24;
            private readonly List<(HandleHelper.Point From, HandleHelper.Point To)> _segments = new();
            /// <summary>
            /// Keyed by the exact coordinates of a handle point, so two handles only share a count
            /// when their points are bit-for-bit equal.
            /// </summary>
            private readonly Dictionary<(double X, double Y), int> _portUses = new();
            public int RouteCount { get; private set; }

            public double NextStubOffset(HandleHelper.Point point)
            {
                var key = (point.X, point.Y);
                // The count is read and then increased, so each call both returns an offset and
                // consumes a use.
                var used = _portUses.GetValueOrDefault(key);
                _portUses[key] = used + 1;
                return Math.Max(12, ConnectorOffset - used * Spacing);
            }

            public void Reserve(IReadOnlyList<HandleHelper.Point> points)
            {
                // Counted per route, including straight ones. BuildOrthogonalPath reads this to
                // decide how many channel rings to generate.
                RouteCount++;
                for (int i = 1; i < points.Count; i++)
                {
                    // Zero-length steps are not stored, so OverlapCost never compares against a
                    // degenerate segment.
                    if (!AreSame(points[i - 1], points[i]))
                        _segments.Add((points[i - 1], points[i]));
                }
            }

            /// <summary>
            /// Cost is the total length by which the given path runs alongside reserved segments in
            /// the same orientation within Spacing. Perpendicular crossings cost nothing.
            /// </summary>
            public double OverlapCost(IReadOnlyList<HandleHelper.Point> points)
            {
                double cost = 0;
                for (int i = 1; i < points.Count; i++)
                {
                    var a = points[i - 1];
                    var b = points[i];
                    if (AreSame(a, b)) continue;
                    foreach (var reserved in _segments)
                    {
                        bool parallelHorizontal = Math.Abs(a.Y - b.Y) < 0.001 && Math.Abs(reserved.From.Y - reserved.To.Y) < 0.001;
                        bool parallelVertical = Math.Abs(a.X - b.X) < 0.001 && Math.Abs(reserved.From.X - reserved.To.X) < 0.001;
                        if (!parallelHorizontal && !parallelVertical) continue;
                        // Distance is taken from the candidate's line to the reserved segment's
                        // start coordinate. Both are constant along a parallel pair.
                        var distance = parallelHorizontal ? Math.Abs(a.Y - reserved.From.Y) : Math.Abs(a.X - reserved.From.X);
                        if (distance >= Spacing - 0.001) continue;
                        // Example: candidate (0, 100)-(200, 100) against reserved (150, 110)-(400,
                        // 110) lies 10 apart. The overlap is min(200, 400) - max(0, 150) = 50,
                        // adding 50 to the cost.
                        var overlap = parallelHorizontal
                            ? Math.Min(Math.Max(a.X, b.X), Math.Max(reserved.From.X, reserved.To.X)) - Math.Max(Math.Min(a.X, b.X), Math.Min(reserved.From.X, reserved.To.X))
                            : Math.Min(Math.Max(a.Y, b.Y), Math.Max(reserved.From.Y, reserved.To.Y)) - Math.Max(Math.Min(a.Y, b.Y), Math.Min(reserved.From.Y, reserved.To.Y));
                        // Segments that are only collinear end-to-end, or that are separated along
                        // their axis, give zero or a negative overlap, and that is clamped to 0.
                        cost += Math.Max(0, overlap);
                    }
                }
                return cost;
            }
        }

        /// <summary>
        /// Narrows coordinates to float for the map point type; the index is passed through
        /// unchanged.
        /// </summary>
        private static MapConnectorPointDto ToDto(HandleHelper.Point point, int index) =>
               new((float)point.X, (float)point.Y, index);
        /// <summary>
        /// Checks if a line segment intersects with any node's bounding box.
        /// </summary>
        private bool CheckLineIntersectsNodes(float x1, float y1, float x2, float y2, List<LayoutNode> obstacles)
        {
            // Stops at the first hit. An empty obstacle list always reports no intersection.
            foreach (var node in obstacles)
            {
                if (LineIntersectsRect(x1, y1, x2, y2, (float)node.X, (float)node.Y, (float)(node.X + node.Width), (float)(node.Y + node.Height)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Conservative Cohen-Sutherland style intersection check: only segments that
        /// lie entirely on one outer side of the padded rectangle are rejected.
        /// </summary>
        private bool LineIntersectsRect(float x1, float y1, float x2, float y2, float rectLeft, float rectTop, float rectRight, float rectBottom)
        {
            // Add a small padding around the nodes to keep lines slightly away
            float padding = 10f;
            // The 10-unit padding means a segment passing within 10 units of a box edge counts as
            // a hit.
            rectLeft -= padding;
            rectTop -= padding;
            rectRight += padding;
            rectBottom += padding;

            const int INSIDE = 0;
            const int LEFT = 1;
            const int RIGHT = 2;
            const int BOTTOM = 4;
            const int TOP = 8;

            // Outcodes mark which padded edges a point lies beyond, with Y growing downward.
            // Points exactly on an edge count as inside.
            int ComputeOutCode(float x, float y)
            {
                int code = INSIDE;
                if (x < rectLeft) code |= LEFT;
                else if (x > rectRight) code |= RIGHT;
                if (y < rectTop) code |= TOP;
                else if (y > rectBottom) code |= BOTTOM;
                return code;
            }

            int outcode0 = ComputeOutCode(x1, y1);
            int outcode1 = ComputeOutCode(x2, y2);

            // An endpoint inside the padded box is an immediate hit.
            if (outcode0 == 0 || outcode1 == 0) return true;

            // Early reject
            if ((outcode0 & outcode1) != 0)
                return false;

            // Both endpoints are outside but not on a common side. For a horizontal or vertical
            // segment this means it crosses the box, so the test is exact. A diagonal such as (0,
            // 0)-(300, 300) can be reported as hitting a box it only passes near.
            return true;
        }

    }
}
