/*
 * Holds an object-centric directly-follows graph as node, edge, object type and per-type count
 * collections, plus the edge record that carries frequency and average duration for one object
 * type.
 */
namespace WelveLia.AI.Models.Ocpm;

/// <summary>
/// Object-centric directly-follows graph.
/// </summary>
public sealed class OcDfg
{
    /// <summary>
    /// Each collection defaults to an empty instance when an initializer does not set it.
    /// </summary>
    public IReadOnlyList<OcDfgNode> Nodes { get; init; } = Array.Empty<OcDfgNode>();

    public IReadOnlyList<OcDfgEdge> Edges { get; init; } = Array.Empty<OcDfgEdge>();

    public IReadOnlyList<string> ObjectTypes { get; init; } = Array.Empty<string>();

    public IReadOnlyDictionary<string, int> ObjectCounts { get; init; } =
        new Dictionary<string, int>();
}

public sealed record OcDfgEdge(
    string Source,
    string Target,
    string ObjectType,
    int Frequency,
    TimeSpan AvgDuration);
