/*
 * Graph node with an id, a display name and an occurrence count.
 */
namespace WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;

public class GraphNode : AbstractGraphItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public int Count { get; set; }
}
