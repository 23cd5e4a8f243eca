/*
 * Assigns EPC node kinds through case-insensitive type-string sets, holds spacing settings, and
 * performs the late layout steps on already positioned nodes. ComputeComponentBounds measures each
 * disconnected component. PhaseG_PackComponents then places the components in a row from left to
 * right and aligns each one's topmost start event to a common Y taken from the first component.
 * NormalizeCoordinates shifts real nodes and edge routing points so that no real node has a
 * negative coordinate. Packing expects its bounds list to be computed before any node moves and to
 * match the components list index for index.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Layout engine for EPC graphs implementing a Sugiyama-style hierarchical layout
/// </summary>
public partial class EpcLayoutEngine
{
  /// <summary>
  /// Matching ignores case, so "Event" or "XOR" fall into these sets; packing tests BpmnElementType
  /// against EventTypes to find start events.
  /// </summary>
  private static readonly HashSet<string> EventTypes = new(StringComparer.OrdinalIgnoreCase) { "event" };
  private static readonly HashSet<string> FunctionTypes = new(StringComparer.OrdinalIgnoreCase) { "activity" };
  private static readonly HashSet<string> GatewayTypes = new(StringComparer.OrdinalIgnoreCase) { "and", "or", "xor" };
  private static readonly HashSet<string> ArtifactTypes = new(StringComparer.OrdinalIgnoreCase)
  {
    "document", "database", "cluster_information", "organizational_unit", "person",
    "role", "location", "it_system", "product", "risk", "entity"
  };

  public class LayoutConfig
  {
    /// <summary>
    /// Horizontal space left between the right edge of one packed component and the left edge of
    /// the next.
    /// </summary>
    public float ComponentGapX { get; set; } = 200.0f;
    public float ComponentGapY { get; set; } = 150.0f;
    public float NodeGapX { get; set; } = 120.0f;   // Horizontal gap between nodes in same layer
    public float NodeGapY { get; set; } = 100.0f;  // Vertical gap between layers
    public float RankGap { get; set; } = 150.0f;
    public float ArtifactOffset { get; set; } = 45.0f;
    public float ArtifactGapY { get; set; } = 60.0f; // Gap between link/artifact and function (Y-axis)
    public float EdgeMinGap { get; set; } = 20.0f;
    public float GridX { get; set; } = 10.0f;
    public float GridY { get; set; } = 10.0f;
    public int RouterMaxBend { get; set; } = 6;
    public int MaxIterations { get; set; } = 100;
    public float WeightCrossings { get; set; } = 10.0f;
    public float WeightBends { get; set; } = 1.0f;
    public float WeightLength { get; set; } = 0.1f;
  }

  private class GraphComponent
  {
    public List<LayoutNode> Nodes { get; set; } = new();
    public List<LayoutEdge> Edges { get; set; } = new();
  }

  private class LayerInfo
  {
    public int Rank { get; set; }
    public List<LayoutNode> Nodes { get; set; } = new();
  }

  /// <summary>
  /// Simple R-Tree bounding box for fast collision detection.
  /// Simplified 2D bounding box tree - stores nodes in arrays for cache efficiency.
  /// </summary>
  private class SimpleRTree
  {
    /// <summary>
    /// A flat list: Query compares the box against every entry, so its cost grows linearly with the
    /// number of inserted nodes.
    /// </summary>
    private readonly List<(LayoutNode Node, BoundingBox Bounds)> _entries = new();

    public void Insert(LayoutNode node)
    {
      // The box is captured at insert time, so a node moved afterwards keeps its old box until it
      // is inserted again.
      var bbox = new BoundingBox
      {
        MinX = node.X,
        MinY = node.Y,
        MaxX = node.X + node.Width,
        MaxY = node.Y + node.Height
      };
      _entries.Add((node, bbox));
    }

    public List<LayoutNode> Query(BoundingBox bbox)
    {
      return _entries
        .Where(e => Intersects(e.Bounds, bbox))
        .Select(e => e.Node)
        .ToList();
    }

    private bool Intersects(BoundingBox a, BoundingBox b)
    {
      // The comparisons are strict, so boxes that only touch count as intersecting; a.MaxX = 100
      // and b.MinX = 100 returns true.
      return !(a.MaxX < b.MinX || a.MinX > b.MaxX || a.MaxY < b.MinY || a.MinY > b.MaxY);
    }
  }

  private class BoundingBox
  {
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
  }

  private class ComponentBounds
  {
    public GraphComponent Component { get; set; } = null!;
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
  }

  private enum Direction { Left, Right, Top, Bottom }

  private ComponentBounds ComputeComponentBounds(GraphComponent component)
  {
    var bounds = new ComponentBounds { Component = component };
    // An empty component keeps every bound at zero, so its Width and Height are zero.
    if (component.Nodes.Count == 0) return bounds;

    bounds.MinX = component.Nodes.Min(n => n.X);
    bounds.MinY = component.Nodes.Min(n => n.Y);
    bounds.MaxX = component.Nodes.Max(n => n.X + n.Width);
    bounds.MaxY = component.Nodes.Max(n => n.Y + n.Height);

    return bounds;
  }

  private void PhaseG_PackComponents(List<GraphComponent> components, List<ComponentBounds> componentBounds)
  {
    _logger?.LogDebug("Phase G: Packing {ComponentCount} components", components.Count);

    // A single component is left exactly where it is, with no alignment or shift.
    if (components.Count <= 1) return;

    // Log component details for debugging
    for (int idx = 0; idx < components.Count; idx++)
    {
      _logger?.LogDebug("Component {Index}: {NodeCount} nodes, bounds: {Width:F2}x{Height:F2}",
        idx, components[idx].Nodes.Count, componentBounds[idx].Width, componentBounds[idx].Height);
    }

    // Component 0: First start event as reference point (vertical anchor for Y-alignment)
    double? referenceStartEventY = null;
    // A start event here is an event node with no incoming edges; the one with the smallest Y is
    // used.
    var mainStartEvents = components[0].Nodes
      .Where(n => EventTypes.Contains(n.BpmnElementType) && n.IncomingEdges.Count == 0)
      .OrderBy(n => n.Y)
      .ToList();

    if (mainStartEvents.Any())
    {
      referenceStartEventY = mainStartEvents.First().Y;
      _logger?.LogInformation("Reference start event Y coordinate: {RefY:F2} from event '{EventLabel}'",
        referenceStartEventY.Value, mainStartEvents.First().Label);
    }
    else
    {
      // Fallback to MinY if no start event found
      referenceStartEventY = componentBounds[0].MinY;
      _logger?.LogWarning("No start event found in main component - using MinY={RefY:F2} as reference",
        referenceStartEventY.Value);
    }

    float currentX = 0.0f;
    for (int i = 0; i < components.Count; i++)
    {
      var bounds = componentBounds[i];
      var component = components[i];

      // For subsequent components, align with start events horizontally
      // Find the first start event in this component
      var componentStartEvents = component.Nodes
        .Where(n => EventTypes.Contains(n.BpmnElementType) && n.IncomingEdges.Count == 0)
        .OrderBy(n => n.Y)
        .ToList();

      double offsetY;
      // Example: reference Y = 100 and this component's start event at Y = 250 give offsetY =
      // -150, which moves the whole component up. Component 0 aligns to its own event and so gets
      // offsetY = 0.
      if (componentStartEvents.Any() && referenceStartEventY.HasValue)
      {
        var firstStartEvent = componentStartEvents.First();
        var currentEventY = firstStartEvent.Y;
        offsetY = referenceStartEventY.Value - currentEventY;

        _logger?.LogInformation(
          "Component {Index}: Aligning start event '{EventLabel}' (Y={CurrentY:F2}) to reference Y={RefY:F2}, offset={OffsetY:F2}",
          i, firstStartEvent.Label, currentEventY, referenceStartEventY.Value, offsetY);
      }
      else
      {
        // Fallback: use MinY alignment if no start event found
        offsetY = referenceStartEventY.HasValue ? referenceStartEventY.Value - bounds.MinY : 0;
        _logger?.LogWarning("Component {Index}: No start event found, using MinY alignment with offset={OffsetY:F2}",
          i, offsetY);
      }

      // Components are placed side-by-side horizontally (adjacent), NOT stacked vertically
      var offsetX = currentX - bounds.MinX;

      // Only node positions change here; the entries in componentBounds still describe the
      // positions from before the move.
      foreach (var node in component.Nodes)
      {
        node.X += offsetX;
        node.Y += offsetY;
      }

      _logger?.LogInformation("Component {Index} placed at X offset={OffsetX:F2}, Y offset={OffsetY:F2}",
        i, offsetX, offsetY);

      // Next component will be placed to the right with a gap
      currentX += (float)bounds.Width + _config.ComponentGapX;
    }
  }

  /// <summary>
  /// Dummy nodes are left out both when finding the minimum and when shifting, so they stay where
  /// they are. Routing points of every edge are shifted by the same amount.
  /// </summary>
  private void NormalizeCoordinates(LayoutGraph graph)
  {
    var realNodes = graph.Nodes.Where(n => !n.IsDummy).ToList();
    if (!realNodes.Any()) return;

    double minX = realNodes.Min(n => n.X);
    double minY = realNodes.Min(n => n.Y);

    // Each axis is shifted only if it is negative. Example: minX = -30 and minY = 10 give a shift
    // of (30, 0), which puts the leftmost real node at X = 0 and leaves Y unchanged.
    if (minX >= 0 && minY >= 0) return;

    double shiftX = minX < 0 ? -minX : 0;
    double shiftY = minY < 0 ? -minY : 0;

    foreach (var node in realNodes)
    {
      node.X += shiftX;
      node.Y += shiftY;
    }

    foreach (var edge in graph.Edges)
    {
      foreach (var p in edge.RoutingPoints)
      {
        p.X += shiftX;
        p.Y += shiftY;
      }
    }

    _logger?.LogInformation("Normalized coordinates: shifted by ({ShiftX:F1}, {ShiftY:F1})", shiftX, shiftY);
  }
}
