using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Mining.Models;

/// <summary>
/// In-memory directly-follows graph with synthetic START/END boundary nodes and edges.
/// </summary>
public sealed record DirectlyFollowsGraph(
    IReadOnlyList<DfgNode> Nodes,
    IReadOnlyList<DfgEdge> Edges)
{
    /// <summary>
    /// Display name for the synthetic start boundary node. Reserved — never
    /// a valid activity name.
    /// </summary>
    public const string StartActivityName = "▶ START";

    /// <summary>
    /// Display name for the synthetic end boundary node. Reserved — never
    /// a valid activity name.
    /// </summary>
    public const string EndActivityName = "■ END";

    /// <summary>
    /// Gets the synthetic start boundary node when the graph has one.
    /// </summary>
    public DfgNode? StartNode => Nodes.FirstOrDefault(node => node.IsStart);

    /// <summary>
    /// Gets the synthetic end boundary node when the graph has one.
    /// </summary>
    public DfgNode? EndNode => Nodes.FirstOrDefault(node => node.IsEnd);
}
