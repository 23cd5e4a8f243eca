using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Lightweight graph layout engine for BPMN diagrams implementing the Sugiyama algorithm.
/// </summary>
public partial class EpcLayoutEngine
{
    private readonly ILogger<EpcLayoutEngine>? _logger;
    private readonly LayoutConfig _config;
    private readonly LayoutDiagnostics? _diagnostics;
    private readonly List<LayoutDiagnostics.GraphSnapshot> _snapshots = new();

    public EpcLayoutEngine(ILogger<EpcLayoutEngine>? logger = null, LayoutConfig? config = null, bool enableDiagnostics = false)
    {
        _logger = logger;
        _config = config ?? new LayoutConfig();
        if (enableDiagnostics)
        {
            // Diagnostics get a console logger only when the engine itself was given a logger.
            // Otherwise they run with a null logger.
            var loggerFactory = logger != null 
                ? Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole()) 
                : null;
            var diagLogger = loggerFactory?.CreateLogger<LayoutDiagnostics>();
            _diagnostics = new LayoutDiagnostics(diagLogger);
        }
    }

    /// <summary>
    /// This returns the live list, which the next ApplyLayout clears when diagnostics are enabled.
    /// </summary>
    public List<LayoutDiagnostics.GraphSnapshot> GetSnapshots() => _snapshots;

    public LayoutDiagnostics.GraphSnapshot? GetLastSnapshot() => _snapshots.LastOrDefault();

    public string? ExportDiagnostics()
    {
        // Returns null when diagnostics are disabled or no layout has run yet.
        if (_diagnostics == null || !_snapshots.Any()) return null;
        return _diagnostics.ExportToJson(_snapshots.Last());
    }

    public string? GetComparisonReport()
    {
        // Needs at least two snapshots. The first is always BEFORE_LAYOUT.
        if (_diagnostics == null || _snapshots.Count < 2) return null;
        var report = _diagnostics.Compare(_snapshots.First(), _snapshots.Last());
        return _diagnostics.ExportComparisonReport(report);
    }

    /// <summary>
    /// Main entry point for layout application with full pipeline.
    /// Phases A-G.
    /// </summary>
    public void ApplyLayout(LayoutGraph graph)
    {
        _logger?.LogInformation("=== EpcLayoutEngine: Starting layout ===");
        
        // Capture initial snapshot
        if (_diagnostics != null)
        {
            // Snapshots are cleared at the start of each run. This makes the comparison report set
            // this run's BEFORE_LAYOUT against its AFTER_LAYOUT_COMPLETE.
            _snapshots.Clear();
            _snapshots.Add(_diagnostics.CaptureSnapshot(graph, "BEFORE_LAYOUT"));
            _logger?.LogInformation("Captured snapshot: BEFORE_LAYOUT");
        }
        
        // Phase A: Preprocessing - Build connected subgraphs
        var components = PhaseA_Preprocessing(graph);
        _logger?.LogInformation("Phase A complete: {ComponentCount} connected components", components.Count);
        
        if (_diagnostics != null)
        {
            _snapshots.Add(_diagnostics.CaptureSnapshot(graph, "AFTER_PHASE_A_PREPROCESSING"));
        }

        // Process each component separately for minimal interaction
        var componentBounds = new List<ComponentBounds>();

        foreach (var component in components)
        {
            _logger?.LogInformation("Processing component with {NodeCount} nodes", component.Nodes.Count);

            // Phase B: Cycle Removal - Feedback edge marking
            PhaseB_RemoveCycles(component);
            _logger?.LogDebug("Phase B complete: cycles removed");
            
            if (_diagnostics != null)
            {
                // The suffix is the component's index in the size-sorted list, so COMP_0 is always
                // the largest component. Each snapshot still captures the whole graph, not just
                // this component.
                _snapshots.Add(_diagnostics.CaptureSnapshot(graph, $"AFTER_PHASE_B_CYCLE_REMOVAL_COMP_{components.IndexOf(component)}"));
            }

            // Phase C: Ranking - Create integer layers
            var layers = PhaseC_Ranking(component);
            _logger?.LogDebug("Phase C complete: {LayerCount} layers created", layers.Count);
            
            if (_diagnostics != null)
            {
                _snapshots.Add(_diagnostics.CaptureSnapshot(graph, $"AFTER_PHASE_C_RANKING_COMP_{components.IndexOf(component)}"));
            }

            // Phase D: Column Ordering - Assign X coordinates
            PhaseD_AssignXCoordinates(component, layers);
            _logger?.LogDebug("Phase D complete: X coordinates assigned");
            
            if (_diagnostics != null)
            {
                _snapshots.Add(_diagnostics.CaptureSnapshot(graph, $"AFTER_PHASE_D_X_COORDS_COMP_{components.IndexOf(component)}"));
            }

            // Phase E: Row Separation - Assign Y coordinates
            PhaseE_AssignYCoordinates(component, layers);
            _logger?.LogDebug("Phase E complete: Y coordinates assigned");
            
            if (_diagnostics != null)
            {
                _snapshots.Add(_diagnostics.CaptureSnapshot(graph, $"AFTER_PHASE_E_Y_COORDS_COMP_{components.IndexOf(component)}"));
            }

            // Resolve any node overlaps after initial placement
            ResolveOverlaps(component);
            _logger?.LogDebug("Phase E.5 complete: overlaps resolved");

            // Phase F: Routing - Orthogonal edge routing
            PhaseF_OrthogonalRouting(component, layers);
            _logger?.LogDebug("Phase F complete: edges routed");
            
            if (_diagnostics != null)
            {
                _snapshots.Add(_diagnostics.CaptureSnapshot(graph, $"AFTER_PHASE_F_ROUTING_COMP_{components.IndexOf(component)}"));
            }

            // Compute component bounds for packing
            var bounds = ComputeComponentBounds(component);
            // componentBounds is filled in the same order as components, so componentBounds[i]
            // belongs to components[i]. Phase G relies on that pairing.
            componentBounds.Add(bounds);
        }

        // Phase G: Component Packing - Reduce whitespace
        PhaseG_PackComponents(components, componentBounds);
        _logger?.LogInformation("Phase G complete: components packed");

        // Normalize coordinates to reasonable values to prevent scrollbars
        NormalizeCoordinates(graph);

        // Final snapshot and comparison
        if (_diagnostics != null)
        {
            _snapshots.Add(_diagnostics.CaptureSnapshot(graph, "AFTER_LAYOUT_COMPLETE"));
            _logger?.LogInformation("Captured snapshot: AFTER_LAYOUT_COMPLETE");
            
            var report = GetComparisonReport();
            if (report != null)
            {
                _logger?.LogInformation("Layout Quality Report:\n{Report}", report);
            }
        }

        _logger?.LogInformation("=== EpcLayoutEngine: Layout complete ===");
    }

    /// <summary>
    /// Phase A: Take an existing directed graph and split it into smaller, manageable graphs (connected components).
    /// Ensures no shared edges between subgraphs.
    /// </summary>
    private List<GraphComponent> PhaseA_Preprocessing(LayoutGraph graph)
    {
        _logger?.LogDebug("Phase A: Starting preprocessing");
        
        // Validate all edges have valid source and target before processing
        foreach (var edge in graph.Edges)
        {
            // Every edge is checked before any node moves, so a bad edge stops the whole layout
            // with the graph untouched. The later phases read Source and Target without null
            // checks.
            if (edge.Source == null || edge.Target == null)
            {
                var errorMsg = $"Edge {edge.Id} has null source or target";
                throw new InvalidOperationException(errorMsg);
            }
        }
        
        var components = FindConnectedComponents(graph);
        _logger?.LogDebug("Phase A: Found {Count} connected components", components.Count);
        return components;
    }

    /// <summary>
    /// Determines if an edge represents a sequence flow (not an artifact connection).
    /// Supports EPC and UML/other modeling language element types.
    /// </summary>
    private static bool IsFlowEdge(LayoutEdge edge)
    {
        // Check element types (case-sensitive as per domain standards)
        var sourceIsArtifact = ArtifactTypes.Contains(edge.Source.BpmnElementType);
        var targetIsArtifact = ArtifactTypes.Contains(edge.Target.BpmnElementType);
        
        // If either endpoint is an artifact, this is not a flow edge
        return !sourceIsArtifact && !targetIsArtifact;
    }

    private List<GraphComponent> FindConnectedComponents(LayoutGraph graph)
    {
        var visited = new HashSet<string>();
        var components = new List<GraphComponent>();

        // Dummy nodes never start a component and are never enqueued, but edges that lead to them
        // are still collected into the component. Visited is keyed by Id, so nodes that share an
        // Id are treated as one.
        foreach (var node in graph.Nodes.Where(n => !n.IsDummy))
        {
            if (visited.Contains(node.Id))
                continue;

            var component = new GraphComponent();
            var queue = new Queue<LayoutNode>();
            queue.Enqueue(node);
            visited.Add(node.Id);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                component.Nodes.Add(current);

                foreach (var edge in current.OutgoingEdges)
                {
                    if (!component.Edges.Contains(edge))
                    {
                        component.Edges.Add(edge);
                    }
                    
                    if (!visited.Contains(edge.Target.Id) && !edge.Target.IsDummy)
                    {
                        visited.Add(edge.Target.Id);
                        queue.Enqueue(edge.Target);
                    }
                }

                foreach (var edge in current.IncomingEdges)
                {
                    if (!component.Edges.Contains(edge))
                    {
                        component.Edges.Add(edge);
                    }
                    
                    if (!visited.Contains(edge.Source.Id) && !edge.Source.IsDummy)
                    {
                        visited.Add(edge.Source.Id);
                        queue.Enqueue(edge.Source);
                    }
                }
            }

            components.Add(component);
        }

        // Largest component first. Phase G and the snapshot labels both receive components in this
        // order.
        return components.OrderByDescending(c => c.Nodes.Count).ToList();
    }

    private void PhaseB_RemoveCycles(GraphComponent component)
    {
        _logger?.LogDebug("Phase B: Removing cycles");
        
        var visited = new HashSet<string>();
        var recursionStack = new HashSet<string>();
        var feedbackEdges = new List<LayoutEdge>();

        // Find all root nodes (no incoming flow edges) - KEEP MULTIPLE ROOTS!
        // Only consider non-artifact nodes as potential roots
        // Only exclude nodes that already have incoming flow edges (not counting back edges)
        var rootNodes = component.Nodes
            .Where(n => !ArtifactTypes.Contains(n.BpmnElementType))  // Only consider flow/task nodes as roots
            .Where(n => n.IncomingEdges.Count(e => !e.IsFeedback && IsFlowEdge(e)) == 0)  // Count only non-back edges that are flow edges
            .ToList();

        // A component in which every node has an incoming flow edge, such as a pure loop A→B→A,
        // has no root. Its first node, the one the breadth-first search started from, is used
        // instead.
        if (rootNodes.Count == 0 && component.Nodes.Count > 0)
        {
            // No roots found - fall back to the first node
            _logger?.LogWarning("No roots found in component - using first node as fallback");
            rootNodes.Add(component.Nodes[0]);
        }

        // Start DFS ONLY from root nodes that haven't been visited
        // This preserves the dependency tree structure when it exists
        _logger?.LogDebug("Starting DFS from {RootCount} root nodes", rootNodes.Count);
        foreach (var root in rootNodes)
        {
            // A root that an earlier root's search already reached is skipped, so it does not
            // start a second tree.
            if (!visited.Contains(root.Id))
            {
                DFS(root);
            }
        }
        
        // Process nodes that were not reached from any root
        var unvisitedNodes = component.Nodes
            .Where(n => !visited.Contains(n.Id))
            .ToList();
            
        // Nodes no root can reach, such as artifacts or nodes fed only from inside a loop, still
        // get a search here, so every node is covered.
        if (unvisitedNodes.Any())
        {
            _logger?.LogWarning("Found {Count} unvisited nodes after root DFS - processing them now", unvisitedNodes.Count);
            foreach (var node in unvisitedNodes)
            {
                DFS(node);
            }
        }

        _logger?.LogInformation("Phase B complete: marked {Count} feedback edges", feedbackEdges.Count);

        // Depth-first search over flow edges: an edge back to a node still on the stack closes a
        // cycle and is marked as feedback.
        void DFS(LayoutNode node)
        {
            visited.Add(node.Id);
            recursionStack.Add(node.Id);
            foreach (var edge in node.OutgoingEdges.Where(IsFlowEdge))
            {
                if (!visited.Contains(edge.Target.Id))
                {
                    DFS(edge.Target);
                }
                else if (recursionStack.Contains(edge.Target.Id))
                {
                    edge.IsFeedback = true;
                    feedbackEdges.Add(edge);
                }
            }
            recursionStack.Remove(node.Id);
        }
    }
}
