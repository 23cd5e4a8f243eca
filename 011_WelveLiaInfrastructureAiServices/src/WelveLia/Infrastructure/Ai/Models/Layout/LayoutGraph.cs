/*
 * Defines the graph model used for analysis, normalization and verification: nodes with adjacency
 * lists, edges, ordered layers and a config. AddEdge keeps Edges and both endpoint lists in step,
 * and start/end detection, cycle checks and crossing counts read those lists. LayoutLayer.AddNode
 * writes the layer index and slot back onto each node, and crossing counts read them.
 */
using WelveLia.Shared.Enums;
using System.Linq;

namespace WelveLia.Infrastructure.Ai.Models.Layout;

/// <summary>
/// Представляет граф со всеми необходимыми информациями для анализа, нормализации и верификации
/// </summary>
public class LayoutGraph
{
    public List<LayoutNode> Nodes { get; set; } = [];
    public List<LayoutEdge> Edges { get; set; } = [];
    public List<LayoutLayer> Layers { get; set; } = [];
    public BpmnLayoutConfig Config { get; set; } = new();

    public void AddNode(LayoutNode node) => Nodes.Add(node);

    /// <summary>
    /// Both endpoints must be set because their lists are updated. Adding the same edge twice
    /// duplicates it in all three lists.
    /// </summary>
    public void AddEdge(LayoutEdge edge)
    {
        Edges.Add(edge);
        edge.Source.OutgoingEdges.Add(edge);
        edge.Target.IncomingEdges.Add(edge);
    }

    public LayoutNode? FindNode(string id) => Nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>
    /// Dummy nodes are skipped. A node with no edges counts as both a start node and an end node.
    /// </summary>
    public List<LayoutNode> GetStartNodes() =>
        Nodes.Where(n => !n.IsDummy && n.IncomingEdges.Count == 0).ToList();

    public List<LayoutNode> GetEndNodes() =>
        Nodes.Where(n => !n.IsDummy && n.OutgoingEdges.Count == 0).ToList();

    /// <summary>
    /// Sums the crossings between each pair of adjacent layers; fewer than two layers gives 0.
    /// </summary>
    public int CountTotalCrossings()
    {
        var crossings = 0;
        for (var i = 0; i < Layers.Count - 1; i++)
            crossings += Layers[i].CountCrossings(Layers[i + 1]);
        return crossings;
    }

    public int CountTotalBends() => Edges.Sum(e => e.BendCount);

    public double ComputeTotalEdgeLength() => Edges.Sum(e => e.Length);

    /// <summary>
    /// Length is scaled down by 100. With default weights, 2 crossings, 3 bends and a length of 500
    /// give 10*2 + 2*3 + 1*500/100 = 31.
    /// </summary>
    public double ComputeObjectiveFunction()
    {
        var crossings = CountTotalCrossings();
        var bends = CountTotalBends();
        var length = ComputeTotalEdgeLength();

        return Config.WeightCrossings * crossings +
               Config.WeightBends * bends +
               Config.WeightLength * length / 100.0;
    }

    /// <summary>
    /// Uses depth-first search with a recursion stack: reaching a node already on the stack means a
    /// cycle. IsFeedback edges are not followed, so cycles closed only by them are ignored.
    /// </summary>
    public bool IsAcyclic()
    {
        var visited = new HashSet<string>();
        var recursionStack = new HashSet<string>();

        bool DfsCycleDetection(LayoutNode node)
        {
            if (recursionStack.Contains(node.Id)) return true;
            if (visited.Contains(node.Id)) return false;

            visited.Add(node.Id);
            recursionStack.Add(node.Id);

            foreach (var edge in node.OutgoingEdges.Where(e => !e.IsFeedback))
                if (DfsCycleDetection(edge.Target))
                    return true;

            recursionStack.Remove(node.Id);
            return false;
        }

        // Starts from each node until one finds a cycle; an empty graph counts as acyclic.
        return !Nodes.Any(DfsCycleDetection);
    }
}

/// <summary>
/// Слой в комбинаторной карте процессов
/// </summary>
public class LayoutLayer
{
    public int Index { get; set; }
    public List<LayoutNode> Nodes { get; set; } = new();
    public float Position { get; set; } // Y-координата слоя
    public float Height { get; set; }
    public float Width { get; set; }

    /// <summary>
    /// The node's slot is the current count, so insertion order defines order within the layer;
    /// removing nodes does not renumber the others.
    /// </summary>
    public void AddNode(LayoutNode node)
    {
        node.Layer = Index;
        node.PositionInLayer = Nodes.Count;
        Nodes.Add(node);
        UpdateDimensions();
    }

    /// <summary>
    /// Takes the largest node dimensions, not their sums; an empty layer gets 0 for both.
    /// </summary>
    public void UpdateDimensions()
    {
        if (Nodes.Count == 0)
        {
            Height = 0;
            Width = 0;
            return;
        }

        Height = Nodes.Max(n => n.Height);
        Width = Nodes.Max(n => n.Width);
    }

    /// <summary>
    /// For each node pair u1 before u2, counts pairs of their edges into nextLayer whose targets
    /// are in reversed order; u1→slot 1 and u2→slot 0 is one crossing.
    /// </summary>
    public int CountCrossings(LayoutLayer nextLayer)
    {
        var crossings = 0;
        for (var i = 0; i < Nodes.Count; i++)
            for (var j = i + 1; j < Nodes.Count; j++)
            {
                var u1 = Nodes[i];
                var u2 = Nodes[j];

                foreach (var edge1 in u1.OutgoingEdges.Where(e => e.Target.Layer == nextLayer.Index))
                    foreach (var edge2 in u2.OutgoingEdges.Where(e => e.Target.Layer == nextLayer.Index))
                        if (edge1.Target.PositionInLayer > edge2.Target.PositionInLayer)
                            crossings++;
            }

        return crossings;
    }
}

/// <summary>
/// Узел графа процессов
/// </summary>
public class LayoutNode
{
    public string Id { get; set; } = string.Empty;
    public NodeType Type { get; set; }
    public string BpmnElementType { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public LabelPlacementType? LabelPlacement { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Stays -1 until the node is added to a LayoutLayer.
    /// </summary>
    public int Layer { get; set; } = -1;
    public int PositionInLayer { get; set; } = -1;
    public string? PoolId { get; set; }
    public string? LaneId { get; set; }
    public string? GroupId { get; set; }
    public List<LayoutNode> Children { get; set; } = new();
    public LayoutNode? ParentNode { get; set; }
    public List<LayoutEdge> IncomingEdges { get; set; } = new();
    public List<LayoutEdge> OutgoingEdges { get; set; } = new();
    public LayoutNode? HostNode { get; set; }
    public bool IsDummy { get; set; }
    public bool IsContainer => Children.Count > 0;
    public bool IsBoundaryEvent => BpmnElementType.StartsWith("boundary", StringComparison.OrdinalIgnoreCase);
    public bool IsArtifact => BpmnElementType.Equals("dataObject", StringComparison.OrdinalIgnoreCase) ||
                              BpmnElementType.Equals("dataStorage", StringComparison.OrdinalIgnoreCase);
    public bool IsBorderAttached { get; set; }
    public bool RecursiveLayoutApplied { get;set;}
    public int ArtifactAssociationCount { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();

    /// <summary>
    /// The center is X/Y plus half the size; a 100x60 node at (10,20) has its center at (60,50).
    /// </summary>
    public double CenterX => X + Width / 2.0f;
    public double CenterY => Y + Height / 2.0f;
}

public enum NodeType
{
    StartEvent,
    EndEvent,
    IntermediateEvent,
    Task,
    Gateway,
    SubProcess,
    Pool,
    Lane,
    DataObject,
    Annotation,
    HorizonRow,
    HorizonColumn
}

public enum EdgeType
{
    SequenceFlow,
    MessageFlow,
    Association,
    DataFlow
}

public enum FlowDirection
{
    LeftToRight,
    TopToBottom
}

public class RoutingPoint(double x, double y)
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;
}
