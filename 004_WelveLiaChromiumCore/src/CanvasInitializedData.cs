/// <summary>
/// Carries two counts, nodes and edges, as a value-compared positional record.
/// </summary>
public record CanvasInitializedData(int NodesCount, int EdgesCount);
