/*
 * Directed edge from a Source node id to a Target node id, with an occurrence count plus inherited
 * duration and gray lists.
 */
namespace WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;

public class GraphEdge : AbstractGraphItem
{
    public string? Id { get; set; }
    public string? Source { get; set; }
    public string? Target { get; set; }
    public int Count { get; set; }
}
