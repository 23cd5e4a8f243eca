/*
 * Turns a process map into a BPMN map DTO by building a layout graph and running it through
 * layering, crossing-reduction ordering and coordinate assignment, which all work on the same
 * graph object. The positioned non-dummy nodes and the edges between them become map nodes and
 * connectors. If the graph has no nodes, or any stage throws, the map is built from the steps' own
 * stored positions instead. Step ids that are not GUIDs are hashed to stable GUIDs, so node ids
 * and connector endpoints match.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Sugiyama;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public class BpmnAutoLayoutService
{
    private readonly ILogger<BpmnAutoLayoutService> _logger;
    private readonly BpmnGraphBuilder _graphBuilder;
    /// <summary>
    /// The stages return nothing the service uses, so each one leaves its result on the graph for
    /// the next stage and for the final conversion.
    /// </summary>
    private readonly SugiyamaLayering _layering;
    private readonly LayerOrdering _ordering;
    private readonly CoordinateAssignment _coordinateAssignment;

    public BpmnAutoLayoutService(ILogger<BpmnAutoLayoutService> logger)
    {
        _logger = logger;
        _graphBuilder = new BpmnGraphBuilder();
        _layering = new SugiyamaLayering();
        _ordering = new LayerOrdering();
        _coordinateAssignment = new CoordinateAssignment();
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task. No exception leaves the try
    /// block: a failure is logged and the map falls back to unlaid-out step positions.
    /// </summary>
    public Task<MapDto> ApplyLayoutAsync(
        ProcessMapDto processMap,
        Dictionary<string, Dictionary<string, int>> notationIdByName,
        List<NotationConnector>? notationConnectors = null,
        BpmnLayoutConfig? config = null,
        CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation("Starting auto-layout for process: {ProcessName}", processMap.Name);

            _logger.LogDebug("Building graph from process map...");
            var graph = _graphBuilder.BuildGraph(processMap, config);

            // An empty graph is still passed to the conversion, which then takes its fallback
            // branch, because that branch requires at least one node.
            if (graph.Nodes.Count == 0)
            {
                _logger.LogWarning("No nodes in graph for process: {ProcessName}", processMap.Name);
                return Task.FromResult(ConvertToMapDto(processMap, graph, notationIdByName, notationConnectors));
            }

            _logger.LogDebug("Assigning layers to nodes...");
            // The layer count logged here is read from graph.Layers, which is filled by this call.
            _layering.AssignLayers(graph);
            _logger.LogInformation("Graph layered: {LayerCount} layers, {NodeCount} nodes",
                graph.Layers.Count, graph.Nodes.Count);

            _logger.LogDebug("Optimizing node ordering to minimize crossings...");
            _ordering.OptimizeOrdering(graph);
            var crossings = graph.CountTotalCrossings();
            _logger.LogInformation("Ordering optimized: {Crossings} edge crossings", crossings);

            _logger.LogDebug("Assigning coordinates to nodes...");
            _coordinateAssignment.AssignCoordinates(graph);

            _logger.LogInformation(
                "Auto-layout completed for process: {ProcessName}. Objective function: {Objective:F2}",
                processMap.Name, graph.ComputeObjectiveFunction());

            return Task.FromResult(ConvertToMapDto(processMap, graph, notationIdByName, notationConnectors));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply auto-layout for process: {ProcessName}", processMap.Name);
            // Passing null forces the step-position fallback, so a layout failure still yields a
            // map with every step and connection.
            return Task.FromResult(ConvertToMapDto(processMap, null, notationIdByName, notationConnectors));
        }
    }

    /// <summary>
    /// The hash gives the same GUID for the same text, so a connector's Source and Target equal the
    /// Id of the node built from the same step id. The 16-byte MD5 digest fills the Guid
    /// constructor exactly.
    /// </summary>
    private Guid ParseOrGenerateGuid(string id)
    {
        if (Guid.TryParse(id, out var guid))
            return guid;

        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(id)));
    }

    private static MapConnectorDataDto BuildConnectorData(List<NotationConnector>? notationConnectors)
    {
        // Every connector copies the style of the first SequenceFlow notation connector. Without
        // notation connectors, or without a SequenceFlow among them, connectors keep the DTO's
        // defaults.
        var defaultStyle = notationConnectors?
            .FirstOrDefault(nc => nc.ConnectionType == ConnectionType.Default)?.Style;

        // LabelPosition is fixed at 50 whatever the notation style says. LabelBorderVisible
        // defaults to true when no style is found, while the other flags default to false.
        return new MapConnectorDataDto
        {
            Color = defaultStyle?.LineColor,
            LineColor = defaultStyle?.LineColor,
            FontSize = defaultStyle?.FontSize ?? 0,
            FontBold = defaultStyle?.FontBold ?? false,
            FontItalic = defaultStyle?.FontItalic ?? false,
            LabelPosition = 50,
            FontUnderline = defaultStyle?.FontUnderline ?? false,
            FontStrikethrough = defaultStyle?.FontStrikethrough ?? false,
            LabelBorderVisible = defaultStyle?.LabelBorderVisible ?? true,
            LabelBorderColor = defaultStyle?.LabelBorderColor,
            LabelBackgroundColor = defaultStyle?.LabelBackgroundColor,
            EdgeType = defaultStyle?.EdgeType,
            ConnectionType = ConnectionType.Default,
            MarkerMiddle = string.Empty,
            Points = [],
            Properties = []
        };
    }

    /// <summary>
    /// Both branches give every connector a new random Id, and the map always gets a new MapId with
    /// an empty BranchId, so repeated calls never produce identical ids.
    /// </summary>
    private MapDto ConvertToMapDto(ProcessMapDto processMap, LayoutGraph? graph,
        Dictionary<string, Dictionary<string, int>> notationIdByName, List<NotationConnector>? notationConnectors)
    {
        var nodes = new List<MapNodeDto>();
        var connectors = new List<MapConnectorDto>();
        // ToDictionary throws if two steps share an Id. The lookup only supplies GroupId for
        // laid-out nodes, and nodes without a matching step get a null GroupId.
        var stepLookup = processMap.Steps.ToDictionary(s => s.Id, s => s);

        if (graph is { Nodes.Count: > 0 })
        {
            // Dummy nodes are skipped, so only graph nodes that are not dummies appear in the map.
            foreach (var layoutNode in graph.Nodes.Where(n => !n.IsDummy))
            {
                stepLookup.TryGetValue(layoutNode.Id, out var step);
                var mapNode = new MapNodeDto
                {
                    Id = ParseOrGenerateGuid(layoutNode.Id),
                    Position = new MapNodePositionDto { X = layoutNode.X, Y = layoutNode.Y },
                    Type = layoutNode.BpmnElementType,
                    Width = layoutNode.Width,
                    Height = layoutNode.Height,
                    Style = new MapNodeStyleDto
                    {
                        Width = layoutNode.Width,
                        Height = layoutNode.Height
                    },
                    Data = new MapNodeDataDto
                    {
                        Markers = [],
                        Label = layoutNode.Label,
                        GroupId = step?.GroupId
                    }
                };
                nodes.Add(mapNode);
            }

            // An edge is dropped if either end is a dummy node, so only edges that join two real
            // nodes become connectors.
            foreach (var edge in graph.Edges.Where(e => !e.Source.IsDummy && !e.Target.IsDummy))
            {
                connectors.Add(new MapConnectorDto
                {
                    Id = Guid.NewGuid(),
                    Type = "step",
                    Source = ParseOrGenerateGuid(edge.Source.Id),
                    Target = ParseOrGenerateGuid(edge.Target.Id),
                    Data = BuildConnectorData(notationConnectors) with
                    {
                        SourceAnchor = ConnectorAnchors.TopCenter,
                        TargetAnchor = ConnectorAnchors.TopCenter
                    }
                });
            }
        }
        else
        {
            // Steps without a Position are placed at (0,0) with a 120 by 60 size, and every node
            // is typed "task" whatever its BPMN element type.
            foreach (var step in processMap.Steps)
            {
                var mapNode = new MapNodeDto
                {
                    Id = ParseOrGenerateGuid(step.Id),
                    Position = new MapNodePositionDto
                    {
                        X = step.Position?.X ?? 0,
                        Y = step.Position?.Y ?? 0
                    },
                    Type = "task",
                    Width = step.Position?.Width ?? 120,
                    Height = step.Position?.Height ?? 60,
                    Style = new MapNodeStyleDto
                    {
                        Width = step.Position?.Width ?? 120,
                        Height = step.Position?.Height ?? 60
                    },
                    Data = new MapNodeDataDto
                    {
                        Markers = []
                    }
                };
                nodes.Add(mapNode);
            }

            foreach (var connection in processMap.Connections)
            {
                connectors.Add(new MapConnectorDto
                {
                    Id = Guid.NewGuid(),
                    Type = "step",
                    Source = ParseOrGenerateGuid(connection.FromStepId),
                    Target = ParseOrGenerateGuid(connection.ToStepId),
                    Data = BuildConnectorData(notationConnectors) with
                    {
                        SourceAnchor = ConnectorAnchors.TopCenter,
                        TargetAnchor = ConnectorAnchors.TopCenter
                    }
                });
            }
        }

        return new MapDto
        {
            MapId = Guid.NewGuid(),
            BranchId = Guid.Empty,
            Title = processMap.Name,
            Notation = "bpmn",
            Level = 1,
            Nodes = nodes,
            Connectors = connectors,
            Callouts = [],
            CalloutConnectors = [],
            LastUpdatedAt = DateTimeOffset.UtcNow
        };
    }

}
