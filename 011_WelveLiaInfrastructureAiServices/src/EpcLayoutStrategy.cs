/*
 * Converts a process map into an EPC diagram. It builds a layout graph, runs a fixed chain of
 * normalization rules over it, and lets the layout engine assign coordinates. It then turns the
 * nodes and edges into map DTOs. Each connector gets numbered source and target handles chosen
 * from the element types at its two ends and from per-node edge counts, and laid-out edges also
 * get an orthogonal polyline that detours around nodes lying on the direct path. If the graph is
 * empty or a layout step throws, the same conversion copies the raw process steps and connections
 * instead.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using System.Text.Json;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Layout strategy for the EPC notation, identified by NotationName. The graph builder, layout
/// engine and normalization pipeline are created once per instance and reused by every
/// ApplyLayoutAsync call.
/// </summary>
public class EpcLayoutStrategy : INotationLayoutStrategy
{
    /// <summary>
    /// Used by ApplyLayoutAsync and the conversion code, and also handed to the normalization
    /// pipeline and to every identifier resolver created during conversion.
    /// </summary>
    private readonly ILogger<EpcLayoutStrategy> _logger;
    private readonly EpcGraphBuilder _graphBuilder;
    /// <summary>
    /// Lives as long as the strategy, so GetLastLayoutDiagnostics and ExportDiagnosticsJson report
    /// on whatever the most recent ApplyLayout call on this engine left behind.
    /// </summary>
    private readonly EpcLayoutEngine _layoutEngine;
    /// <summary>
    /// Built once in the constructor with a fixed rule list; ApplyLayoutAsync only calls Normalize
    /// on it.
    /// </summary>
    private readonly EpcNormalizationPipeline _normalizationPipeline;
    private readonly IAutoEventNamingService _autoEventNamingService;
    private readonly IGatewayTypeRecommendationService _gatewayTypeService;
    private readonly IBoundaryEventNamingService _boundaryEventNamingService;

    public string NotationName => "EPC";

    public EpcLayoutStrategy(
        ILogger<EpcLayoutStrategy> logger,
        IAutoEventNamingService autoEventNamingService,
        IGatewayTypeRecommendationService gatewayTypeService,
        IBoundaryEventNamingService boundaryEventNamingService,
        ILogger<EpcGraphBuilder>? graphBuilderLogger = null,
        ILogger<EpcLayoutEngine>? layoutLogger = null,
        bool enableDiagnostics = false)
    {
        _logger = logger;
        // The optional typed loggers may be null and are passed on as given.
        _graphBuilder = new EpcGraphBuilder(graphBuilderLogger);
        // The enableDiagnostics flag goes straight to the engine, whose reports back the two
        // diagnostics methods below; the second argument is passed as null.
        _layoutEngine = new EpcLayoutEngine(layoutLogger, null, enableDiagnostics);
        // The pipeline receives the strategy's own logger rather than a typed logger of its own.
        _normalizationPipeline = CreateNormalizationPipeline(
            gatewayTypeService,
            boundaryEventNamingService,
            logger);
        _autoEventNamingService = autoEventNamingService;
        _gatewayTypeService = gatewayTypeService;
        _boundaryEventNamingService = boundaryEventNamingService;
    }

    /// <summary>
    /// Returns a human-readable diagnostics report from the last layout operation.
    /// </summary>
    public string GetLastLayoutDiagnostics() => _layoutEngine.GetComparisonReport();

    /// <summary>
    /// Returns machine-readable snapshots + metrics as JSON for external analysis tools.
    /// </summary>
    public string ExportDiagnosticsJson() => _layoutEngine.ExportDiagnostics();

    /// <summary>
    /// Case-insensitive because ArtifactTypes uses OrdinalIgnoreCase, unlike the Is* helpers
    /// further down, which compare exact lower-case strings.
    /// </summary>
    private static bool IsArtifactType(string elementType) => ArtifactTypes.Contains(elementType);

    private static EpcNormalizationPipeline CreateNormalizationPipeline(
        IGatewayTypeRecommendationService gatewayTypeService,
        IBoundaryEventNamingService boundaryEventNamingService,
        ILogger logger)
    {
        // The rules are handed to the pipeline in exactly this order. Two of them take the
        // injected gateway-type and boundary-event services, and the rest are built without
        // arguments. Reordering the array changes the sequence the pipeline receives.
        IEpcNormalizationRule[] rules =
        {
            new EnsureBoundaryEventsWithAiNamingRule(boundaryEventNamingService),
            new RemoveInvalidGatewayConnectionsRule(),
            new RemoveInvalidEventConnectionsRule(),
            new RemoveIsolatedNodesRule(),
            new EnsureSingleFlowWithAiGatewaySelectionRule(gatewayTypeService),
            new DuplicateMultiAnchoredAttachmentsRule(),
            new RemoveSmallDisconnectedComponentsRule(),
            new SetEpcConnectorMarkerTypesRule()
        };

        return new EpcNormalizationPipeline(rules, logger);
    }

    /// <summary>
    /// Apart from exceptions thrown by the conversion itself, it always returns a MapDto. On
    /// success it converts the laid-out graph. When the graph is empty or any step throws, the
    /// conversion falls back to the raw process steps and connections.
    /// </summary>
    public async Task<MapDto> ApplyLayoutAsync(
        ProcessMapDto processMap,
        Dictionary<string, (int propId, WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationElementStyles styles)> notationElementPropByName,
        List<WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationConnector>? notationConnectors = null,
        BpmnLayoutConfig? config = null,
        CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation("Starting EPC auto-layout for process: {ProcessName}", processMap.Name);

            _logger.LogDebug("Building hierarchical EPC graph from process map...");

            if (config == null)
            {
                config = new BpmnLayoutConfig();
            }

            // A missing config is replaced with defaults. Either way the flow direction is then
            // forced to top-to-bottom, and when the caller passed a config, that same object is
            // changed.
            config.FlowDirection = FlowDirection.TopToBottom;

            // 1) Build base graph
            LayoutGraph graph = _graphBuilder.BuildGraph(processMap, config);

            // An empty graph skips normalization and layout. ConvertToMapDto then sees zero nodes
            // and takes its fallback branch, copying steps and connections with their stored
            // positions.
            if (graph.Nodes.Count == 0)
            {
                _logger.LogWarning("No nodes in graph for process: {ProcessName}", processMap.Name);
                return ConvertToMapDto(processMap, graph, notationElementPropByName, notationConnectors!);
            }

            _logger.LogDebug("Normalizing EPC graph before layout...");

            // 2) Normalize graph (iterative pipeline)
            EpcNormalizationReport report = _normalizationPipeline.Normalize(graph, ct);

            // The report is read only for its entry count in this log line; the graph object, not
            // the report, is what gets laid out and converted next.
            if (report.Entries.Count > 0)
            {
                _logger.LogInformation(
                    "EPC normalization applied ({Count} actions)",
                    report.Entries.Count);
            }

            // Container and grouped-child counts serve only the log line below. Conversion later
            // drops nesting by setting ParentId and GroupId to null.
            int containerCount = graph.Nodes.Count(n => n.IsContainer);
            int childCount = graph.Nodes.Count(n => !string.IsNullOrEmpty(n.GroupId));

            _logger.LogInformation(
                "EPC graph built: {TotalNodes} total nodes, {Containers} containers, {Children} nested elements",
                graph.Nodes.Count, containerCount, childCount);

            _logger.LogDebug("Applying hierarchical layout...");

            _logger.LogInformation("Using EpcLayoutEngine with {NodeCount} nodes", graph.Nodes.Count);

            // Assigns coordinates to the graph's nodes. ConvertToMapDto then reads X, Y, Width and
            // Height from them, both for node positions and for routing connector waypoints.
            _layoutEngine.ApplyLayout(graph);

            _logger.LogInformation("Finished EpcLayoutEngine.ApplyLayout");

            _logger.LogInformation("Hierarchical EPC auto-layout completed for process: {ProcessName}", processMap.Name);

            return ConvertToMapDto(processMap, graph, notationElementPropByName, notationConnectors!);
        }
        catch (Exception ex)
        {
            // Any exception from building, normalizing or laying out ends here, including one
            // thrown by the pipeline in response to ct. The conversion then runs with a null
            // graph, which selects the fallback branch.
            _logger.LogError(ex, "Failed to apply EPC auto-layout for process: {ProcessName}", processMap.Name);
            return ConvertToMapDto(processMap, null, notationElementPropByName, notationConnectors!);
        }
    }

    /// <summary>
    /// Groups the non-dummy EPC edges by target and sorts the artifact edges
    /// into above-row and below-row sets relative to the target node.
    /// </summary>
    private Dictionary<string, (int SrcHandle, int TgtHandle)> PreassignAttachmentHandles(LayoutGraph graph)
    {
        var result = new Dictionary<string, (int SrcHandle, int TgtHandle)>();

        // Determine which edges are incoming (arrow points INTO the node)
        var nonDummyEdges = graph.Edges.Where(e => !e.Source.IsDummy && !e.Target.IsDummy).ToList();
        var edgesByTarget = nonDummyEdges.GroupBy(e => e.Target.Id).ToList();

        foreach (var targetGroup in edgesByTarget)
        {
            float nodeY = (float)targetGroup.First().Target.CenterY;

            // Separate into above-row and below-row groups
            // Above-row = incoming edges (artifact → process)
            // Below-row = outgoing edges (process → artifact)
            var aboveRow = new List<(LayoutEdge edge, float sourceY, float deltaY)>();
            var belowRow = new List<(LayoutEdge edge, float sourceY, float deltaY)>();

            foreach (var edge in targetGroup)
            {
                bool srcIsArtifact = IsArtifactType(edge.Source.BpmnElementType);
                bool tgtIsArtifact = IsArtifactType(edge.Target.BpmnElementType);
                bool isIncoming = srcIsArtifact && !tgtIsArtifact;   // artifact → process
                bool isOutgoing = !srcIsArtifact && tgtIsArtifact;   // process → artifact

                if (!isIncoming && !isOutgoing)
                    continue; // skip edges between two process nodes — not typical for EPC

                float srcY = (float)edge.Source.CenterY;
                float deltaY = srcY - nodeY;

                if (isIncoming)
                    aboveRow.Add((edge, srcY, deltaY));
                else
                    belowRow.Add((edge, srcY, deltaY));
            }
        }

        return result;
    }

    /// <summary>
    /// Copies line and label styling from a notation connector, fixes the label position at 50 and
    /// the middle marker to empty, and defaults Points to an empty list. Callers set anchors on a
    /// copy made with a with expression.
    /// </summary>
    private static MapConnectorDataDto BuildConnectorData(
        ConnectionType? connectionType,
        List<WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationConnector> notationConnectors,
        string? markerStart,
        string? markerEnd,
        string? lineStyle,
        List<MapConnectorPointDto>? points = null)
    {
        // With a connection type, the first connector of that type supplies the style; with null,
        // the first Flow connector does. Every call in this file passes ConnectionType.Flow.
        WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationConnectorStyle cStyle =
            connectionType.HasValue
                ? notationConnectors.FirstOrDefault(nc => nc.ConnectionType == connectionType.Value)?.Style
                : notationConnectors.FirstOrDefault(nc => nc.ConnectionType == ConnectionType.Flow)?.Style;

        return new MapConnectorDataDto
        {
            Color = cStyle!.LineColor,
            LineColor = cStyle.LineColor,
            FontSize = cStyle.FontSize,
            FontBold = cStyle.FontBold,
            FontItalic = cStyle.FontItalic,
            LabelPosition = 50,
            FontUnderline = cStyle.FontUnderline,
            FontStrikethrough = cStyle.FontStrikethrough,
            LabelBorderVisible = cStyle.LabelBorderVisible,
            LabelBorderColor = cStyle.LabelBorderColor,
            LabelBackgroundColor = cStyle.LabelBackgroundColor,
            EdgeType = cStyle.EdgeType,
            ConnectionType = connectionType,
            MarkerStart = markerStart,
            MarkerMiddle = string.Empty,
            MarkerEnd = markerEnd,
            LineStyle = lineStyle,
            Points = points ?? new List<MapConnectorPointDto>(),
            Properties = new List<MapElementPropertyDto>()
        };
    }



    /// <summary>
    /// Has two branches. With a laid-out graph, it emits one node per non-dummy layout node and one
    /// connector with waypoints per edge between non-dummy nodes. With a null or empty graph, it
    /// copies the process steps as 'function' nodes and the connections as connectors without
    /// points. Both branches choose handles in the same priority order: gateway split or join, then
    /// artifact pairings, then events, then the defaults 0 and 1.
    /// </summary>
    private MapDto ConvertToMapDto(
        ProcessMapDto processMap,
        LayoutGraph? graph,
        Dictionary<string, (int propId, WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationElementStyles styles)> notationElementPropByName,
        List<WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationConnector> notationConnectors)
    {
        List<MapNodeDto> nodes = new List<MapNodeDto>();
        List<MapConnectorDto> connectors = new List<MapConnectorDto>();
        // One resolver per call maps the string ids to the Guids written to the output; nodes and
        // connector endpoints are resolved through this same instance.
        var identifierResolver = new LayoutIdentifierResolver(_logger);

        // ToDictionary throws ArgumentException when two steps share an id. The fallback branch
        // relies on this map to read the step types at each end of a connection.
        Dictionary<string, ProcessStepDto> stepsById = processMap.Steps.ToDictionary(s => s.Id, s => s);

        if (graph != null && graph.Nodes != null && graph.Nodes.Count > 0)
        {
            // Dummy nodes from the layout are left out of the output; further down, edges touching
            // a dummy are filtered out the same way.
            var processNodes = graph.Nodes.Where(n => !n.IsDummy).ToList();
            
            foreach (LayoutNode node in processNodes)
            {
                stepsById.TryGetValue(node.Id, out ProcessStepDto? step);

                // An unregistered element type borrows the 'activity' style, or failing that the
                // first registered style; First throws InvalidOperationException if the dictionary
                // is empty. The node keeps its own type either way; only its styling is borrowed.
                if (!notationElementPropByName.TryGetValue(node.BpmnElementType, out (int propId, WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationElementStyles styles) elementInfo))
                {
                    _logger.LogWarning("Notation element '{Element}' is not registered. Falling back to activity style.", node.BpmnElementType);
                    if (!notationElementPropByName.TryGetValue("activity", out elementInfo))
                    {
                        elementInfo = notationElementPropByName.Values.First();
                    }
                }

                WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationElementStyles nodeStyles = elementInfo.styles;

                // The second argument differs at each call site ('layout-node:' plus the type
                // here, 'connector-source' and 'connector-target' further down) and is interpreted
                // by the resolver.
                Guid nodeId = identifierResolver.ResolveNode(node.Id, "layout-node:" + node.BpmnElementType);

                // Style values are written twice, into Style and into Data.Styling. Markers starts
                // empty, and ParentId and GroupId are always null in this branch.
                nodes.Add(new MapNodeDto
                {
                    Id = nodeId,
                    Position = new MapNodePositionDto { X = node.X, Y = node.Y },
                    Type = node.BpmnElementType,
                    ParentId = null, // EPC doesn't use container nesting in graph coordinates.
                    Width = node.Width,
                    Height = node.Height,
                    Style = new MapNodeStyleDto
                    {
                        Width = node.Width,
                        Height = node.Height,
                        TextColor = nodeStyles.TextColor,
                        FillColor = nodeStyles.FillColor,
                        BorderDashed = nodeStyles.BorderDashed,
                        BorderColor = nodeStyles.BorderColor,
                        FontSize = nodeStyles.FontSize,
                        FontBold = nodeStyles.FontBold,
                        FontItalic = nodeStyles.FontItalic,
                        FontUnderline = nodeStyles.FontUnderline,
                        FontStrikethrough = nodeStyles.FontStrikethrough
                    },
                    Data = new MapNodeDataDto
                    {
                        Markers = new List<NotationElementMarkerType>(),
                        Label = node.Label,
                        Styling = new NodeStylingDto
                        {
                            TextColor = nodeStyles.TextColor,
                            FillColor = nodeStyles.FillColor,
                            BorderDashed = nodeStyles.BorderDashed,
                            BorderColor = nodeStyles.BorderColor,
                            FontSize = nodeStyles.FontSize,
                            FontBold = nodeStyles.FontBold,
                            FontItalic = nodeStyles.FontItalic,
                            FontUnderline = nodeStyles.FontUnderline,
                            FontStrikethrough = nodeStyles.FontStrikethrough
                        },
                        GroupId = null
                    }
                });
            }

            // Pre-compute in/out counts so we can detect 2-side vs 1-side pins when
            // choosing source/target handles. Without this, every flow defaults to the
            // bottom (0/1) handle.
            var incomingCountById = new Dictionary<string, int>();
            var outgoingCountById = new Dictionary<string, int>();
            // Only edges whose two ends are both non-dummy are counted, so the counts describe the
            // same edges that become connectors below.
            var nonDummyEdges = graph.Edges.Where(e => !e.Source.IsDummy && !e.Target.IsDummy).ToList();
            foreach (var ed in nonDummyEdges)
            {
                // Example: for an XOR node x with edges a→x, b→x and x→c, the counts end at
                // incoming[x]=2 and outgoing[x]=1, which later marks x as a join.
                if (!outgoingCountById.ContainsKey(ed.Source.Id)) outgoingCountById[ed.Source.Id] = 0;
                outgoingCountById[ed.Source.Id]++;
                if (!incomingCountById.ContainsKey(ed.Target.Id)) incomingCountById[ed.Target.Id] = 0;
                incomingCountById[ed.Target.Id]++;
            }

            // Pre-compute artifact attachment counts per activity
            var rightIncomingCountById = new Dictionary<string, int>();
            var rightOutgoingCountById = new Dictionary<string, int>();
            // Per activity, the right-incoming count tallies incoming edges from risk, location,
            // organizational_unit, person or role nodes. The right-outgoing count tallies outgoing
            // edges to entity, document, cluster_information, database, risk, location or
            // organizational nodes. Example: an activity fed by a role and a risk has a
            // right-incoming count of 2.
            foreach (var edge in nonDummyEdges)
            {
                var srcLower = edge.Source.BpmnElementType.ToLowerInvariant();
                var tgtLower = edge.Target.BpmnElementType.ToLowerInvariant();

                if (IsActivity(tgtLower) && IsArtifactType(srcLower))
                {
                    if (IsRiskOrLocation(srcLower) || IsOrganizationalArtifact(srcLower))
                    {
                        if (!rightIncomingCountById.ContainsKey(edge.Target.Id)) rightIncomingCountById[edge.Target.Id] = 0;
                        rightIncomingCountById[edge.Target.Id]++;
                    }
                }

                if (IsActivity(srcLower) && IsArtifactType(tgtLower))
                {
                    if (IsEntity(tgtLower) || IsDocument(tgtLower) || IsCluster(tgtLower) || IsDatabase(tgtLower) || IsRiskOrLocation(tgtLower) || IsOrganizationalArtifact(tgtLower))
                    {
                        if (!rightOutgoingCountById.ContainsKey(edge.Source.Id)) rightOutgoingCountById[edge.Source.Id] = 0;
                        rightOutgoingCountById[edge.Source.Id]++;
                    }
                }
            }

            foreach (var edge in nonDummyEdges)
            {
                var sLower = edge.Source.BpmnElementType.ToLowerInvariant();
                var tLower = edge.Target.BpmnElementType.ToLowerInvariant();
                bool sIsGw = sLower == "and"
                          || sLower == "or"
                          || sLower == "xor";
                bool tIsGw = tLower == "and"
                          || tLower == "or"
                          || tLower == "xor";
                bool sIsArtifact = IsArtifactType(edge.Source.BpmnElementType);
                bool tIsArtifact = IsArtifactType(edge.Target.BpmnElementType);

                // Identify artifact left/right handle usage
                bool sIsLeftArtifact = sIsArtifact && IsRightSideArtifact(edge.Source, edge.Target) == false;
                bool sIsRightArtifact = sIsArtifact && IsRightSideArtifact(edge.Source, edge.Target) == true;
                bool tIsLeftArtifact = tIsArtifact && IsRightSideArtifact(edge.Target, edge.Source) == false;
                bool tIsRightArtifact = tIsArtifact && IsRightSideArtifact(edge.Target, edge.Source) == true;

                // Each edge is traced at warning level, followed by one line per rule that fires,
                // so the log shows which branch set each handle.
                _logger.LogWarning("EDGE [{EdgeId}]: {SourceType}({SourceLabel}) @ X={SourceX:F0} → {TargetType}({TargetLabel}) @ X={TargetX:F0}",
                    edge.Id, 
                    edge.Source.BpmnElementType, edge.Source.Label, edge.Source.X,
                    edge.Target.BpmnElementType, edge.Target.Label, edge.Target.X);
                _logger.LogWarning("  Flags: srcLeftAtt={SrcLeft}, srcRightAtt={SrcRight}, tgtLeftAtt={TgtLeft}, tgtRightAtt={TgtRight}",
                    sIsLeftArtifact, sIsRightArtifact, tIsLeftArtifact, tIsRightArtifact);

                // Null means no choice yet. The gateway and artifact sections assign
                // unconditionally, the events section sets fixed values for event ends, and the
                // fallbacks only fill what is still null.
                int? sourceHandleId = null;
                int? targetHandleId = null;

                string sourceTypeLower = edge.Source.BpmnElementType.ToLowerInvariant();
                string targetTypeLower = edge.Target.BpmnElementType.ToLowerInvariant();

                // Missing keys count as zero; for example, a node with no incoming edges has srcIn
                // 0.
                int srcIn = incomingCountById.ContainsKey(edge.Source.Id) ? incomingCountById[edge.Source.Id] : 0;
                int srcOut = outgoingCountById.ContainsKey(edge.Source.Id) ? outgoingCountById[edge.Source.Id] : 0;
                int tgtIn = incomingCountById.ContainsKey(edge.Target.Id) ? incomingCountById[edge.Target.Id] : 0;
                int tgtOut = outgoingCountById.ContainsKey(edge.Target.Id) ? outgoingCountById[edge.Target.Id] : 0;

                // 1. SPLIT / JOIN GATEWAYS - prevent conflict when gateway receives 2+ and sends 1
                if (IsGateway(sourceTypeLower) && srcIn >= 2 && srcOut == 1) { sourceHandleId = 0; _logger.LogWarning("  Source is JOIN gateway (2+ inputs, 1 output): srcHandle=0"); }
                // Edges into a join alternate between target handles 5 and 7, by position among
                // the edges into that node in graph edge order, so three inputs get 5, 7, 5. In
                // the handle tables at the end of the class, 5 is listed as a target-right id and
                // 7 as a target-left id.
                if (IsGateway(targetTypeLower) && tgtIn >= 2 && tgtOut == 1)
                {
                    var edgesIntoTarget = nonDummyEdges.Where(e => e.Target.Id == edge.Target.Id).ToList();
                    var edgeIndex = edgesIntoTarget.IndexOf(edge);
                    targetHandleId = (edgeIndex % 2 == 0) ? 5 : 7;
                    _logger.LogWarning("  Target is JOIN gateway (2+ inputs): tgtHandle={Handle} (edge {Index} of {Total})",
                        targetHandleId, edgeIndex + 1, edgesIntoTarget.Count);
                }
                // Split outputs alternate in the same way between source handles 6 and 4, so
                // outputs one to three get 6, 4, 6. The handle tables list 6 as a source-left id
                // and 4 as a source-right id.
                if (IsGateway(sourceTypeLower) && srcIn == 1 && srcOut >= 2)
                {
                    var edgesFromSource = nonDummyEdges.Where(e => e.Source.Id == edge.Source.Id).ToList();
                    var edgeIndex = edgesFromSource.IndexOf(edge);
                    sourceHandleId = (edgeIndex % 2 == 0) ? 6 : 4; _logger.LogWarning("  Source is SPLIT gateway (1 input, 2+ outputs): srcHandle={Handle} (edge {Index} of {Total})", sourceHandleId, edgeIndex + 1, edgesFromSource.Count);
                }
                // The single edge entering a split always arrives at handle 1, the same top handle
                // the defaults use.
                if (IsGateway(targetTypeLower) && tgtIn == 1 && tgtOut >= 2) { targetHandleId = 1; _logger.LogWarning("  Target is SPLIT gateway (1 input, 2+ outputs): tgtHandle=1"); }

                // 2. ARTIFACTS
                if (IsOrganizationalArtifact(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    // At most one branch of this chain fires per edge. Every branch needs an
                    // activity at one end and an artifact type at the other, so it never applies
                    // to an edge whose handles were set by a gateway rule. Organizational, risk
                    // and location sources feeding an activity all use 6 and 5.
                    sourceHandleId = 6; targetHandleId = 5; _logger.LogWarning("  Organizational artifact → Activity: srcHandle=6, tgtHandle=5");
                }
                else if (IsRiskOrLocation(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    sourceHandleId = 6; targetHandleId = 5; _logger.LogWarning("  Risk/Location → Activity: srcHandle=6, tgtHandle=5");
                }
                else if (IsActivity(sourceTypeLower) && IsRiskOrLocation(targetTypeLower))
                {
                    // The reverse direction, activity to risk or location, leaves from 4 and
                    // enters at 7.
                    sourceHandleId = 4; targetHandleId = 7; _logger.LogWarning("  Activity → Risk/Location: srcHandle=4, tgtHandle=7");
                }
                else if (IsDocument(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    sourceHandleId = 4; // document uses right side
                    // inCount is the activity's right-incoming count, which tallies only risk,
                    // location and organizational sources. With two or more, the document enters
                    // at 16, a target-top id in the handle tables; otherwise it enters at 7.
                    // Example: an activity that already has a role and a location attached counts
                    // 2, so a document feeding it uses 16.
                    int inCount = rightIncomingCountById.ContainsKey(edge.Target.Id) ? rightIncomingCountById[edge.Target.Id] : 0;
                    if (inCount >= 2) { targetHandleId = 16; _logger.LogWarning("  DOCUMENT → ACTIVITY: srcHandle=4, tgtHandle=16 (2+ right incoming)"); }
                    else { targetHandleId = 7; _logger.LogWarning("  DOCUMENT → ACTIVITY: srcHandle=4, tgtHandle=7 (1 right incoming)"); }
                }
                else if (IsActivity(sourceTypeLower) && IsDocument(targetTypeLower))
                {
                    targetHandleId = 7; // document uses right side
                    // outCount is the activity's right-outgoing count. With two or more right-side
                    // artifacts, the edge leaves from 23 instead of 4. Example: an activity
                    // writing one document and one database counts 2, so both edges leave from 23.
                    int outCount = rightOutgoingCountById.ContainsKey(edge.Source.Id) ? rightOutgoingCountById[edge.Source.Id] : 0;
                    if (outCount >= 2) { sourceHandleId = 23; _logger.LogWarning("  ACTIVITY → DOCUMENT: srcHandle=23, tgtHandle=7 (2+ right outgoing)"); }
                    else { sourceHandleId = 4; _logger.LogWarning("  ACTIVITY → DOCUMENT: srcHandle=4, tgtHandle=7 (1 right outgoing)"); }
                }
                else if (IsItSystem(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    // IT systems feeding an activity use 4 and 7 without any count check.
                    sourceHandleId = 4; targetHandleId = 7; _logger.LogWarning("  IT_SYSTEM → ACTIVITY: srcHandle=4, tgtHandle=7");
                }
                else if (IsActivity(sourceTypeLower) && IsProduct(targetTypeLower))
                {
                    // An activity feeding a product uses 6 and 5, the same pair as organizational
                    // sources.
                    sourceHandleId = 6; targetHandleId = 5; _logger.LogWarning("  ACTIVITY → PRODUCT: srcHandle=6, tgtHandle=5");
                }
                else if (IsCluster(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    // The cluster, entity and database branches below repeat the document pattern
                    // exactly, with the same count tests and the same handles 4, 7, 16 and 23.
                    sourceHandleId = 4;
                    int inCount = rightIncomingCountById.ContainsKey(edge.Target.Id) ? rightIncomingCountById[edge.Target.Id] : 0;
                    if (inCount >= 2) { targetHandleId = 16; _logger.LogWarning("  CLUSTER → ACTIVITY: srcHandle=4, tgtHandle=16 (2+ right incoming)"); }
                    else { targetHandleId = 7; _logger.LogWarning("  CLUSTER → ACTIVITY: srcHandle=4, tgtHandle=7 (1 right incoming)"); }
                }
                else if (IsActivity(sourceTypeLower) && IsCluster(targetTypeLower))
                {
                    targetHandleId = 7;
                    int outCount = rightOutgoingCountById.ContainsKey(edge.Source.Id) ? rightOutgoingCountById[edge.Source.Id] : 0;
                    if (outCount >= 2) { sourceHandleId = 23; _logger.LogWarning("  ACTIVITY → CLUSTER: srcHandle=23, tgtHandle=7 (2+ right outgoing)"); }
                    else { sourceHandleId = 4; _logger.LogWarning("  ACTIVITY → CLUSTER: srcHandle=4, tgtHandle=7 (1 right outgoing)"); }
                }
                else if (IsEntity(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    sourceHandleId = 4;
                    int inCount = rightIncomingCountById.ContainsKey(edge.Target.Id) ? rightIncomingCountById[edge.Target.Id] : 0;
                    if (inCount >= 2) { targetHandleId = 16; _logger.LogWarning("  ENTITY → ACTIVITY: srcHandle=4, tgtHandle=16 (2+ right incoming)"); }
                    else { targetHandleId = 7; _logger.LogWarning("  ENTITY → ACTIVITY: srcHandle=4, tgtHandle=7 (1 right incoming)"); }
                }
                else if (IsActivity(sourceTypeLower) && IsEntity(targetTypeLower))
                {
                    targetHandleId = 7;
                    int outCount = rightOutgoingCountById.ContainsKey(edge.Source.Id) ? rightOutgoingCountById[edge.Source.Id] : 0;
                    if (outCount >= 2) { sourceHandleId = 23; _logger.LogWarning("  ACTIVITY → ENTITY: srcHandle=23, tgtHandle=7 (2+ right outgoing)"); }
                    else { sourceHandleId = 4; _logger.LogWarning("  ACTIVITY → ENTITY: srcHandle=4, tgtHandle=7 (1 right outgoing)"); }
                }
                else if (IsDatabase(sourceTypeLower) && IsActivity(targetTypeLower))
                {
                    sourceHandleId = 4;
                    int inCount = rightIncomingCountById.ContainsKey(edge.Target.Id) ? rightIncomingCountById[edge.Target.Id] : 0;
                    if (inCount >= 2) { targetHandleId = 16; _logger.LogWarning("  DATABASE → ACTIVITY: srcHandle=4, tgtHandle=16 (2+ right incoming)"); }
                    else { targetHandleId = 7; _logger.LogWarning("  DATABASE → ACTIVITY: srcHandle=4, tgtHandle=7 (1 right incoming)"); }
                }
                else if (IsActivity(sourceTypeLower) && IsDatabase(targetTypeLower))
                {
                    targetHandleId = 7;
                    int outCount = rightOutgoingCountById.ContainsKey(edge.Source.Id) ? rightOutgoingCountById[edge.Source.Id] : 0;
                    if (outCount >= 2) { sourceHandleId = 23; _logger.LogWarning("  ACTIVITY → DATABASE: srcHandle=23, tgtHandle=7 (2+ right outgoing)"); }
                    else { sourceHandleId = 4; _logger.LogWarning("  ACTIVITY → DATABASE: srcHandle=4, tgtHandle=7 (1 right outgoing)"); }
                }

                // 3. EVENTS
                if (IsEvent(sourceTypeLower))
                {
                    // Event ends are fixed: an event always leaves from 0 and is entered at 1. No
                    // earlier rule assigns a handle on an event's side, so these assignments
                    // override nothing.
                    sourceHandleId = 0; _logger.LogWarning("  EVENT → any: srcHandle=0");
                }
                if (IsEvent(targetTypeLower))
                {
                    targetHandleId = 1; _logger.LogWarning("  any → EVENT: tgtHandle=1");
                }

                // 4. GENERIC FLOW FALLBACKS - catch remaining cases
                if (IsActivity(sourceTypeLower) && IsFlowElement(targetTypeLower) && sourceHandleId == null)
                {
                    // These two checks set the same values as the unconditional defaults below (0
                    // for the source, 1 for the target) and differ from them only in the log text.
                    sourceHandleId = 0; _logger.LogWarning("  ACTIVITY → flow element: srcHandle=0");
                }
                if (IsFlowElement(sourceTypeLower) && IsActivity(targetTypeLower) && targetHandleId == null)
                {
                    targetHandleId = 1; _logger.LogWarning("  flow element → ACTIVITY: tgtHandle=1");
                }
                // After these two lines both handles are non-null, so the .Value reads below
                // cannot throw.
                if (sourceHandleId == null) { sourceHandleId = 0; _logger.LogWarning("  Using default sourceHandle=0 (bottom)"); }
                if (targetHandleId == null) { targetHandleId = 1; _logger.LogWarning("  Using default targetHandle=1 (top)"); }

                // The waypoints are derived from the laid-out node boxes and the chosen handles;
                // see CalculateWaypoints for the resulting point sequence.
                List<MapConnectorPointDto> edgePoints = CalculateWaypoints(edge, sourceHandleId.Value, targetHandleId.Value, graph.Nodes);

                // Each marker or line style comes from the edge's properties when it is present
                // there as a string, otherwise it defaults to 'line', 'arrowclosed' or 'solid'.
                // The same values are written on the connector and inside its data.
                string? markerStart = edge.Properties.TryGetValue("markerStart", out object? ms) && ms is string mss ? mss : "line";
                string? markerEnd = edge.Properties.TryGetValue("markerEnd", out object? me) && me is string mes ? mes : "arrowclosed";
                string? lineStyle = edge.Properties.TryGetValue("lineStyle", out object? ls) && ls is string lss ? lss : "solid";

                // Always requests the Flow style, so every connector is styled as a flow, whatever
                // element types sit at its ends.
                MapConnectorDataDto cData = BuildConnectorData(
                    ConnectionType.Flow, notationConnectors, markerStart, markerEnd, lineStyle, edgePoints);

                // The connector id and both endpoints are resolved through the resolver that
                // produced the node ids. The numeric handles become anchors by passing their
                // string form to FromLegacyHandle.
                connectors.Add(new MapConnectorDto
                {
                    Id = identifierResolver.ResolveConnector(edge.Id, "layout-edge"),
                    Source = identifierResolver.ResolveNode(edge.Source.Id, "connector-source"),
                    Target = identifierResolver.ResolveNode(edge.Target.Id, "connector-target"),
                    Type = "smoothstep",
                    MarkerStart = markerStart,
                    MarkerEnd = markerEnd,
                    Data = cData with
                    {
                        SourceAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(sourceHandleId.Value.ToString()),
                        TargetAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(targetHandleId.Value.ToString()),
                    }
                });
            }
        }
        else
        {
            // Fallback
            foreach (ProcessStepDto step in processMap.Steps)
            {
                // Without a layout, each step becomes a 'function' node at its stored position, or
                // at (0,0) with a 120 by 60 size when Position is null. Its GroupId becomes
                // ParentId, and no notation styling is applied.
                nodes.Add(new MapNodeDto
                {
                    Id = identifierResolver.ResolveNode(step.Id, "process-step"),
                    Position = new MapNodePositionDto { X = step.Position?.X ?? 0, Y = step.Position?.Y ?? 0 },
                    Type = "function",
                    ParentId = step.GroupId?.ToString(),
                    Width = step.Position?.Width ?? 120,
                    Height = step.Position?.Height ?? 60,
                    Style = new MapNodeStyleDto { Width = step.Position?.Width ?? 120, Height = step.Position?.Height ?? 60 },
                    Data = new MapNodeDataDto { Markers = new List<NotationElementMarkerType>(), GroupId = step.GroupId }
                });
            }

            // Degree counts over the raw connections, including connections whose steps are absent
            // from stepsById.
            var incomingCountById = new Dictionary<string, int>();
            var outgoingCountById = new Dictionary<string, int>();
            foreach (var conn in processMap.Connections)
            {
                if (!outgoingCountById.ContainsKey(conn.FromStepId)) outgoingCountById[conn.FromStepId] = 0;
                outgoingCountById[conn.FromStepId]++;
                if (!incomingCountById.ContainsKey(conn.ToStepId)) incomingCountById[conn.ToStepId] = 0;
                incomingCountById[conn.ToStepId]++;
            }

            var rightIncomingCountById = new Dictionary<string, int>();
            // This count is keyed by the source activity. It tallies each activity's outgoing
            // connections to entity, document, cluster_information, database, risk, location or
            // organizational steps; for example, an activity linked to two documents gets 2.
            foreach (var conn in processMap.Connections)
            {
                if (stepsById.TryGetValue(conn.FromStepId, out var sStep) && stepsById.TryGetValue(conn.ToStepId, out var tStep))
                {
                    var sType = sStep.Type.ToLowerInvariant();
                    var tType = tStep.Type.ToLowerInvariant();
                    if (IsActivity(sType) && IsArtifactType(tType))
                    {
                        if (IsEntity(tType) || IsDocument(tType) || IsCluster(tType) || IsDatabase(tType) || IsRiskOrLocation(tType) || IsOrganizationalArtifact(tType))
                        {
                            if (!rightIncomingCountById.ContainsKey(conn.FromStepId)) rightIncomingCountById[conn.FromStepId] = 0;
                            rightIncomingCountById[conn.FromStepId]++;
                        }
                    }
                }
            }

            foreach (var connection in processMap.Connections)
            {
                // Both handles start empty. If either endpoint step is unknown, the block below is
                // skipped and the empty strings reach FromLegacyHandle unchanged.
                string sourceHandle = string.Empty;
                string targetHandle = string.Empty;

                if (stepsById.TryGetValue(connection.FromStepId, out ProcessStepDto? sourceStep) && stepsById.TryGetValue(connection.ToStepId, out ProcessStepDto? targetStep))
                {
                    string sType = sourceStep.Type.ToLowerInvariant();
                    string tType = targetStep.Type.ToLowerInvariant();

                    // swRightIn is the source's count from the map above, or 0 when the source
                    // sends nothing to such artifacts.
                    int swRightIn = rightIncomingCountById.TryGetValue(connection.FromStepId, out var cnt) ? cnt : 0;

                    int sIn = incomingCountById.ContainsKey(connection.FromStepId) ? incomingCountById[connection.FromStepId] : 0;
                    int sOut = outgoingCountById.ContainsKey(connection.FromStepId) ? outgoingCountById[connection.FromStepId] : 0;
                    int tIn = incomingCountById.ContainsKey(connection.ToStepId) ? incomingCountById[connection.ToStepId] : 0;
                    int tOut = outgoingCountById.ContainsKey(connection.ToStepId) ? outgoingCountById[connection.ToStepId] : 0;

                    // The gateway rules match the graph branch but produce strings. The join and
                    // split indexes come from IndexOf over processMap.Connections, so the
                    // alternation follows the stored connection order.
                    if (IsGateway(sType) && sIn >= 2 && sOut == 1) sourceHandle = "0";
                    if (IsGateway(tType) && tIn >= 2 && tOut == 1)
                    {
                        var edgesIntoTarget = processMap.Connections.Where(c => c.ToStepId == connection.ToStepId).ToList();
                        var edgeIndex = edgesIntoTarget.IndexOf(connection);
                        targetHandle = (edgeIndex % 2 == 0) ? "5" : "7";
                    }
                    if (IsGateway(sType) && sIn == 1 && sOut >= 2)
                    {
                        var edgesFromSource = processMap.Connections.Where(c => c.FromStepId == connection.FromStepId).ToList();
                        var edgeIndex = edgesFromSource.IndexOf(connection);
                        sourceHandle = (edgeIndex % 2 == 0) ? "6" : "4";
                    }
                    if (IsGateway(tType) && tIn == 1 && tOut >= 2) targetHandle = "1";

                    // These are the same pairings as the graph branch, except that data artifacts
                    // feeding an activity always enter at 7, with no switch to 16.
                    if (IsOrganizationalArtifact(sType) && IsActivity(tType))
                    {
                        sourceHandle = "6"; targetHandle = "5";
                    }
                    else if (IsRiskOrLocation(sType) && IsActivity(tType))
                    {
                        sourceHandle = "6"; targetHandle = "5";
                    }
                    else if (IsActivity(sType) && IsRiskOrLocation(tType))
                    {
                        sourceHandle = "4"; targetHandle = "7";
                    }
                    else if (IsDocument(sType) && IsActivity(tType))
                    {
                        sourceHandle = "4";
                        targetHandle = "7";
                    }
                    else if (IsActivity(sType) && IsDocument(tType))
                    {
                        // Example: an activity connected to a document and an entity has swRightIn
                        // 2, so both connections leave from 23.
                        sourceHandle = (swRightIn >= 2) ? "23" : "4"; targetHandle = "7";
                    }
                    else if (IsItSystem(sType) && IsActivity(tType))
                    {
                        sourceHandle = "4"; targetHandle = "7";
                    }
                    else if (IsActivity(sType) && IsProduct(tType))
                    {
                        sourceHandle = "6"; targetHandle = "5";
                    }
                    else if (IsCluster(sType) && IsActivity(tType))
                    {
                        sourceHandle = "4";
                        targetHandle = "7";
                    }
                    else if (IsActivity(sType) && IsCluster(tType))
                    {
                        sourceHandle = (swRightIn >= 2) ? "23" : "4"; targetHandle = "7";
                    }
                    else if (IsEntity(sType) && IsActivity(tType))
                    {
                        sourceHandle = "4";
                        targetHandle = "7";
                    }
                    else if (IsActivity(sType) && IsEntity(tType))
                    {
                        sourceHandle = (swRightIn >= 2) ? "23" : "4"; targetHandle = "7";
                    }
                    else if (IsDatabase(sType) && IsActivity(tType))
                    {
                        sourceHandle = "4";
                        targetHandle = "7";
                    }
                    else if (IsActivity(sType) && IsDatabase(tType))
                    {
                        sourceHandle = (swRightIn >= 2) ? "23" : "4"; targetHandle = "7";
                    }
                    else if (IsEvent(sType))
                    {
                        sourceHandle = "0";
                    }
                    if (IsEvent(tType))
                    {
                        targetHandle = "1";
                    }
                    // Any side still empty falls back to 0 for the source and 1 for the target, as
                    // in the graph branch.
                    if (IsActivity(sType) && IsFlowElement(tType) && string.IsNullOrEmpty(sourceHandle)) sourceHandle = "0";
                    if (IsFlowElement(sType) && IsActivity(tType) && string.IsNullOrEmpty(targetHandle)) targetHandle = "1";
                    if (string.IsNullOrEmpty(sourceHandle)) sourceHandle = "0";
                    if (string.IsNullOrEmpty(targetHandle)) targetHandle = "1";
                }

                // Fallback connectors always carry the fixed markers 'line' and 'arrowclosed' and
                // have no Points, only the type 'smoothstep' and the two anchors.
                connectors.Add(new MapConnectorDto
                {
                    Id = identifierResolver.ResolveConnector(connection.Id, "process-connection"),
                    Source = identifierResolver.ResolveNode(connection.FromStepId, "process-connection-source"),
                    Target = identifierResolver.ResolveNode(connection.ToStepId, "process-connection-target"),
                    Type = "smoothstep",
                    MarkerStart = "line",
                    MarkerEnd = "arrowclosed",
                    Data = BuildConnectorData(
                        ConnectionType.Flow, notationConnectors, "line", "arrowclosed", "solid") with
                    {
                        SourceAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(sourceHandle),
                        TargetAnchor = WelveLia.Domain.ProcessModeling.Aggregates.ConnectorAnchors.FromLegacyHandle(targetHandle),
                    }
                });
            }
        }

        // Every call mints a fresh MapId. BranchId is Guid.Empty, Level is 1, and both callout
        // lists are empty.
        return new MapDto
        {
            MapId = Guid.NewGuid(),
            BranchId = Guid.Empty,
            Title = processMap.Name,
            Notation = "epc",
            Level = 1,
            Nodes = nodes,
            Connectors = connectors,
            Callouts = new List<MapCalloutDto>(),
            CalloutConnectors = new List<MapCalloutConnectorDto>(),
            LastUpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Calculate waypoints for an edge with intelligent anchor-aware routing and node avoidance.
    /// </summary>
    private List<MapConnectorPointDto> CalculateWaypoints(LayoutEdge edge, int sourceHandleId, int targetHandleId, List<LayoutNode> allNodes)
    {
        // Builds START, EXIT, breakpoints, ENTRY, END, with ids counted from 0. Example: a bottom
        // source pin at (100,200) and a top target pin at (300,400) give exit (100,216) and entry
        // (300,384). With nothing in between, the breakpoints are (100,300) and (300,300), so the
        // path is (100,200), (100,216), (100,300), (300,300), (300,384), (300,400).
        var points = new List<MapConnectorPointDto>();

        // Use HandleHelper to get actual connection points
        var sourcePoint = HandleHelper.GetConnectorPoint(
            edge.Source.X, edge.Source.Y,
            edge.Source.Width, edge.Source.Height,
            sourceHandleId);

        var targetPoint = HandleHelper.GetConnectorPoint(
            edge.Target.X, edge.Target.Y,
            edge.Target.Width, edge.Target.Height,
            targetHandleId);

        int pointId = 0;

        // Start point
        points.Add(new MapConnectorPointDto(
            (float)sourcePoint.X,
            (float)sourcePoint.Y,
            pointId++));

        // Get handle positions for routing
        var sourcePosition = HandleHelper.GetHandlePosition(sourceHandleId, HandleHelper.HandleType.Source);
        // The side each handle sits on decides both the direction of its 16px stub and how
        // CalculateBreakpoints bends the middle of the route. A position outside the four cases
        // leaves the stub point equal to the pin.
        var targetPosition = HandleHelper.GetHandlePosition(targetHandleId, HandleHelper.HandleType.Target);

        float srcX = (float)sourcePoint.X;
        float srcY = (float)sourcePoint.Y;
        float tgtX = (float)targetPoint.X;
        float tgtY = (float)targetPoint.Y;

        // Add a short straight "segment exit" — 16px outward from the pin so the connector
        // visibly leaves the wall before turning: the polyline is
        // START → EXIT (perpendicular) → corners → ENTRY (perpendicular) → END.
        switch (sourcePosition)
        {
            case HandleHelper.HandlePosition.Left:
                srcX -= 16f;
                break;
            case HandleHelper.HandlePosition.Right:
                srcX += 16f;
                break;
            case HandleHelper.HandlePosition.Top:
                srcY -= 16f;
                break;
            case HandleHelper.HandlePosition.Bottom:
                srcY += 16f;
                break;
        }
        // Segment normal: exit source
        points.Add(new MapConnectorPointDto(srcX, srcY, pointId++));
        // The target stub is pushed outward from the target's wall, so the entry point lies
        // outside the target node and the last segment runs perpendicular into it.
        float tgtX2 = tgtX, tgtY2 = tgtY;

        switch (targetPosition)
        {
            case HandleHelper.HandlePosition.Left:
                tgtX2 -= 16f;
                break;
            case HandleHelper.HandlePosition.Right:
                tgtX2 += 16f;
                break;
            case HandleHelper.HandlePosition.Top:
                tgtY2 -= 16f;
                break;
            case HandleHelper.HandlePosition.Bottom:
                tgtY2 += 16f;
                break;
        }

        // Segment: entry before target
        // Calculate intermediate waypoints based on anchor positions and obstacles
        var breakpoints = CalculateBreakpoints(
            srcX, srcY, tgtX2, tgtY2,
            edge,
            allNodes,
            sourcePosition,
            targetPosition,
            pointId);

        // The breakpoints were numbered from pointId onward, so advancing by their count keeps the
        // ids of the entry and end points consecutive.
        pointId += breakpoints.Count;
        points.AddRange(breakpoints);

        // Append target-side entry point
        points.Add(new MapConnectorPointDto(tgtX2, tgtY2, pointId++));

        // End point
        points.Add(new MapConnectorPointDto(
            (float)targetPoint.X,
            (float)targetPoint.Y,
            pointId));

        return points;
    }

    /// <summary>
    /// Calculate additional breakpoints to avoid overlaps and guide routing based on anchor positions.
    /// </summary>
    private List<MapConnectorPointDto> CalculateBreakpoints(
        float startX, float startY,
        float endX, float endY,
        LayoutEdge edge,
        List<LayoutNode> allNodes,
        HandleHelper.HandlePosition sourcePosition,
        HandleHelper.HandlePosition targetPosition,
        int startIndex)
    {
        // Only the straight segment between the two stub points is tested for obstacles, not the
        // orthogonal path that is finally produced.
        var breakpoints = new List<MapConnectorPointDto>();
        int pointId = startIndex;

        // Check if direct path would intersect with other nodes
        var obstacles = FindObstaclesOnPath(startX, startY, endX, endY, allNodes, edge.Source.Id, edge.Target.Id);

        // Without obstacles it always returns two points between the stubs. A left or right source
        // bends at the middle x; a top or bottom source bends at the middle y. Example: stubs
        // (100,216) and (300,384) with a bottom source give midY 300 and points (100,300),
        // (300,300).
        if (obstacles.Count == 0)
        {
            // No obstacles - use smart 2-point routing based on anchor positions
            if (IsVerticalFlow(sourcePosition, targetPosition))
            {
                // Vertical flow: route through horizontal middle
                float midY = (startY + endY) / 2;
                breakpoints.Add(new MapConnectorPointDto(startX, midY, pointId++));
                breakpoints.Add(new MapConnectorPointDto(endX, midY, pointId++));
            }
            else if (IsHorizontalFlow(sourcePosition, targetPosition))
            {
                // Horizontal flow: route through vertical middle
                float midX = (startX + endX) / 2;
                breakpoints.Add(new MapConnectorPointDto(midX, startY, pointId++));
                breakpoints.Add(new MapConnectorPointDto(midX, endY, pointId++));
            }
            else if (sourcePosition == HandleHelper.HandlePosition.Left || sourcePosition == HandleHelper.HandlePosition.Right)
            {
                // Source horizontal, target vertical: L-shaped route
                float midX = (startX + endX) / 2;
                breakpoints.Add(new MapConnectorPointDto(midX, startY, pointId++));
                breakpoints.Add(new MapConnectorPointDto(midX, endY, pointId++));
            }
            else
            {
                // Source vertical, target horizontal: L-shaped route
                float midY = (startY + endY) / 2;
                breakpoints.Add(new MapConnectorPointDto(startX, midY, pointId++));
                breakpoints.Add(new MapConnectorPointDto(endX, midY, pointId++));
            }
        }
        else
        {
            // Has obstacles - use avoidance routing
            var avoidancePath = CalculateAvoidancePath(
                startX, startY, endX, endY,
                obstacles,
                sourcePosition, targetPosition,
                pointId);

            // Avoidance routes as written return four points. The loop below only pads the list
            // when fewer than two arrive.
            breakpoints.AddRange(avoidancePath);
            pointId += avoidancePath.Count;
            
            // Very basic fallback if avoidancePath returns too few points
            while (breakpoints.Count < 2)
            {
                // With none, it adds a point at mid height above the start; with one, it adds a
                // point at that point's height above the end x.
                if (breakpoints.Count == 0) {
                    float midY = (startY + endY) / 2;
                    breakpoints.Add(new MapConnectorPointDto(startX, midY, pointId++));
                } else if (breakpoints.Count == 1) {
                    breakpoints.Add(new MapConnectorPointDto(endX, breakpoints[0].Y, pointId++));
                }
            }
        }

        return breakpoints;
    }

    /// <summary>
    /// Find nodes that obstruct the path between two points.
    /// </summary>
    private List<LayoutNode> FindObstaclesOnPath(
        float x1, float y1, float x2, float y2,
        List<LayoutNode> allNodes,
        string sourceId, string targetId)
    {
        // A node counts as an obstacle when its box overlaps the segment's bounding box, widened
        // by 20, and LineIntersectsRect accepts it. The edge's own source and target and all dummy
        // nodes are skipped.
        var obstacles = new List<LayoutNode>();

        // Bounding box of the line
        float minX = Math.Min(x1, x2) - 20;
        float maxX = Math.Max(x1, x2) + 20;
        float minY = Math.Min(y1, y2) - 20;
        float maxY = Math.Max(y1, y2) + 20;

        foreach (var node in allNodes.Where(n => !n.IsDummy && n.Id != sourceId && n.Id != targetId))
        {
            // Check if node is in bounding box
            float nodeLeft = (float)node.X;
            float nodeRight = (float)(node.X + node.Width);
            float nodeTop = (float)node.Y;
            float nodeBottom = (float)(node.Y + node.Height);

            // Cheap box rejection first, so LineIntersectsRect runs only on nodes near the
            // segment.
            if (nodeRight < minX || nodeLeft > maxX || nodeBottom < minY || nodeTop > maxY)
                continue;

            // Simple line-rectangle intersection test
            if (LineIntersectsRect(x1, y1, x2, y2, nodeLeft, nodeTop, nodeRight, nodeBottom))
            {
                obstacles.Add(node);
            }
        }

        return obstacles;
    }

    /// <summary>
    /// Calculate an avoidance path around obstacles.
    /// </summary>
    private List<MapConnectorPointDto> CalculateAvoidancePath(
        float startX, float startY,
        float endX, float endY,
        List<LayoutNode> obstacles,
        HandleHelper.HandlePosition sourcePosition,
        HandleHelper.HandlePosition targetPosition,
        int startIndex)
    {
        var points = new List<MapConnectorPointDto>();
        int pointId = startIndex;

        // With an empty list it returns the plain mid-height pair, the same shape as the
        // no-obstacle vertical route.
        if (obstacles.Count == 0)
        {
            float midY = (startY + endY) / 2;
            points.Add(new MapConnectorPointDto(startX, midY, pointId++));
            points.Add(new MapConnectorPointDto(endX, midY, pointId++));
            return points;
        }

        // Determine routing strategy based on available space and handle positions

        float obstacleMinX = obstacles.Min(o => (float)o.X);
        float obstacleMaxX = obstacles.Max(o => (float)(o.X + o.Width));
        float obstacleMinY = obstacles.Min(o => (float)o.Y);
        float obstacleMaxY = obstacles.Max(o => (float)(o.Y + o.Height));

        // For bottom source handle: route below or beside obstacles
        if (sourcePosition == HandleHelper.HandlePosition.Bottom || sourcePosition == HandleHelper.HandlePosition.Top)
        {
            float midY = (startY + endY) / 2;

            // Decide route direction based on available space
            if ((obstacleMinX + obstacleMaxX) / 2 < (startX + endX) / 2)
            {
                // Obstacle on left, route right
                float routeX = obstacleMaxX + 30;
                points.Add(new MapConnectorPointDto(startX, midY, pointId++));
                points.Add(new MapConnectorPointDto(routeX, midY, pointId++));
                points.Add(new MapConnectorPointDto(routeX, endY, pointId++));
                points.Add(new MapConnectorPointDto(endX, endY, pointId++));
            }
            else
            {
                // Obstacle on right or centered, route left
                float routeX = obstacleMinX - 30;
                points.Add(new MapConnectorPointDto(startX, midY, pointId++));
                points.Add(new MapConnectorPointDto(routeX, midY, pointId++));
                points.Add(new MapConnectorPointDto(routeX, endY, pointId++));
                points.Add(new MapConnectorPointDto(endX, endY, pointId++));
            }
        }
        else
        {
            // Side source handle: route around vertically
            float midX = (startX + endX) / 2;

            // Same idea on the vertical axis. Example: obstacles spanning y 100 to 200, with start
            // y 50 and end y 450, have centre 150, which is above 250, so the row runs at y 230.
            if ((obstacleMinY + obstacleMaxY) / 2 < (startY + endY) / 2)
            {
                // Obstacle above, route below
                float routeY = obstacleMaxY + 30;
                points.Add(new MapConnectorPointDto(midX, startY, pointId++));
                points.Add(new MapConnectorPointDto(midX, routeY, pointId++));
                points.Add(new MapConnectorPointDto(endX, routeY, pointId++));
                points.Add(new MapConnectorPointDto(endX, endY, pointId++));
            }
            else
            {
                // Obstacle below or centered, route above
                float routeY = obstacleMinY - 30;
                points.Add(new MapConnectorPointDto(midX, startY, pointId++));
                points.Add(new MapConnectorPointDto(midX, routeY, pointId++));
                points.Add(new MapConnectorPointDto(endX, routeY, pointId++));
                points.Add(new MapConnectorPointDto(endX, endY, pointId++));
            }
        }

        // Ensure minimum valid path (at least 2 points)
        if (points.Count < 2)
        {
            float midY = (startY + endY) / 2;
            points.Clear();
            points.Add(new MapConnectorPointDto(startX, midY, pointId++));
            points.Add(new MapConnectorPointDto(endX, midY, pointId++));
        }

        return points;
    }

    /// <summary>
    /// Check if this is primarily vertical flow (bottom → bottom/top).
    /// </summary>
    private bool IsVerticalFlow(HandleHelper.HandlePosition source, HandleHelper.HandlePosition target)
    {
        // Top and bottom count alike, so a bottom-to-bottom pair is also treated as vertical.
        return (source == HandleHelper.HandlePosition.Bottom || source == HandleHelper.HandlePosition.Top) &&
            (target == HandleHelper.HandlePosition.Bottom || target == HandleHelper.HandlePosition.Top);
    }

    /// <summary>
    /// Check if this is primarily horizontal flow (left/right → left/right).
    /// </summary>
    private bool IsHorizontalFlow(HandleHelper.HandlePosition source, HandleHelper.HandlePosition target)
    {
        return (source == HandleHelper.HandlePosition.Left || source == HandleHelper.HandlePosition.Right) &&
            (target == HandleHelper.HandlePosition.Left || target == HandleHelper.HandlePosition.Right);
    }

    /// <summary>
    /// Simple check if line crosses any nodes.
    /// </summary>
    private bool CheckLineIntersectsNodes(
        float x1, float y1, float x2, float y2,
        List<LayoutNode> allNodes,
        string sourceId, string targetId)
    {
        foreach (var node in allNodes.Where(n => !n.IsDummy && n.Id != sourceId && n.Id != targetId))
        {
            if (LineIntersectsRect(x1, y1, x2, y2,
                (float)node.X, (float)node.Y,
                (float)(node.X + node.Width), (float)(node.Y + node.Height)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Check if a line segment intersects a rectangle.
    /// Uses Cohen-Sutherland outcodes.
    /// </summary>
    private bool LineIntersectsRect(
        float x1, float y1, float x2, float y2,
        float rectLeft, float rectTop, float rectRight, float rectBottom)
    {
        // Add padding to rectangle
        rectLeft -= 10;
        rectTop -= 10;
        rectRight += 10;
        rectBottom += 10;

        // Outcode bits: 1 left, 2 right, 8 above the top, 4 below the bottom; 0 means inside the
        // padded box.
        int ComputeOutCode(float x, float y)
        {
            int code = 0;
            if (x < rectLeft) code |= 1;       // Left
            else if (x > rectRight) code |= 2;  // Right
            if (y < rectTop) code |= 8;        // Top
            else if (y > rectBottom) code |= 4; // Bottom
            return code;
        }

        // Returns false only when both endpoints lie beyond the same edge. Example: endpoints
        // (0,0) and (100,0), tested against a box spanning x 40 to 60 and y 50 to 70 (padded to y
        // 40 to 80), both carry the top bit 8, so the result is false. Any other pair of outside
        // endpoints returns true.
        int code1 = ComputeOutCode(x1, y1);
        int code2 = ComputeOutCode(x2, y2);

        // Either endpoint in rectangle
        if (code1 == 0 || code2 == 0)
            return true;

        // Trivial rejection: both endpoints on same side
        if ((code1 & code2) != 0)
            return false;

        // Line might intersect (simplified check)
        return true;
    }

    private static readonly int[] SourceLeftHandles = { 6, 26, 27 };
    private static readonly int[] SourceRightHandles = { 4, 22, 23 };
    private static readonly int[] SourceBottomHandles = { 0, 14, 15 };
    private static readonly int[] TargetLeftHandles = { 7, 28, 29 };
    private static readonly int[] TargetRightHandles = { 5, 24, 25 };
    private static readonly int[] TargetTopHandles = { 1, 16, 17 };

    /// <summary>
    /// Element types that are treated as artifacts in the EPC layout.
    /// Used for handle allocation (we decide which side of a node a flow arrives
    /// on based on whether it comes from an artifact).
    /// </summary>
    private static readonly HashSet<string> ArtifactTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "document",
        "database",
        "cluster_information",
        "organizational_unit",
        "person",
        "role",
        "location",
        "it_system",
        "product",
        "risk",
        "entity"
    };

    /// <summary>
    /// Like the other Is* helpers below, this is an exact comparison against lower-case names, so
    /// callers pass ToLowerInvariant results.
    /// </summary>
    private static bool IsOrganizationalArtifact(string elementType)
    {
        return elementType == "organizational_unit"
            || elementType == "person"
            || elementType == "role";
    }

    private static bool IsRiskOrLocation(string elementType)
    {
        return elementType == "risk"
            || elementType == "location";
    }

    private static bool IsActivity(string elementType)
    {
        return elementType == "activity";
    }

    private static bool IsEvent(string elementType)
    {
        return elementType == "event";
    }

    private static bool IsGateway(string elementType)
    {
        return elementType == "and"
            || elementType == "or"
            || elementType == "xor";
    }
    /// <summary>
    /// Flow elements are events, gateways and activities; none of the artifact types qualifies.
    /// </summary>
    private static bool IsFlowElement(string elementType)
    {
        return IsEvent(elementType) || IsGateway(elementType) || IsActivity(elementType);
    }

    private static bool IsDocument(string elementType)
    {
        return elementType == "document";
    }

    private static bool IsItSystem(string elementType)
    {
        return elementType == "it_system";
    }

    private static bool IsProduct(string elementType)
    {
        return elementType == "product";
    }

    private static bool IsCluster(string elementType)
    {
        return elementType == "cluster_information";
    }

    private static bool IsEntity(string elementType)
    {
        return elementType == "entity";
    }

    private static bool IsDatabase(string elementType)
    {
        return elementType == "database";
    }

    private static bool IsRightSideArtifact(LayoutNode artifact, LayoutNode anchor)
    {
        // Risk, location and organizational types count as right-side whichever way the edge runs.
        // Entity, document, cluster_information and database count only when the anchor is the
        // source of one of the artifact's incoming edges. In this file the result feeds only the
        // diagnostic log.
        string type = artifact.BpmnElementType.ToLowerInvariant();
        if (type == "risk" ||
            type == "location" ||
            type == "organizational_unit" ||
            type == "person" ||
            type == "role")
        {
            return true;
        }

        // Entities, documents, clusters and databases sit on the right when the anchor points into them.
        if (artifact.IncomingEdges.Any(e => e.Source == anchor))
        {
            // Example: for activity→document the document is right-side, but for
            // document→activity, called with the document as artifact, it is not.
            if (type == "entity" || 
                type == "document" || 
                type == "cluster_information" || 
                type == "database")
            {
                return true;
            }
        }

        return false;
    }
}
