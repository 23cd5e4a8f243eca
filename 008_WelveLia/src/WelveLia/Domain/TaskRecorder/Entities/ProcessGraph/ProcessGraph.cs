/*
 * Builds a directed process graph of named nodes and edges with counts, durations and gray flags.
 * Every add method first scans for an existing item, nodes by Id and edges by Source and Target,
 * and merges into it or appends a new one, so names stay unique. Each merge or creation appends
 * one duration and one gray flag, whatever weight it adds to Count, so averages are taken per
 * addition, not per counted occurrence. The weighted AddEdge sends count surpluses through the
 * start or end node named in the constructor, using AddStartNode, AddEndNode, AddEdgeFromStart and
 * AddEdgeToEnd.
 */
namespace WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;

public class ProcessGraph
{
    public ProcessGraph()
    {
    }

    /// <summary>
    /// Sets the start and end node names that the weighted AddEdge relies on. The parameterless
    /// constructor leaves both null.
    /// </summary>
    public ProcessGraph(string startNodeName, string endNodeName)
    {
        StartNodeName = startNodeName;
        EndNodeName = endNodeName;
    }
    
    /// <summary>
    /// Lookups over these lists are linear scans, so each add costs time in proportion to the
    /// number of nodes or edges.
    /// </summary>
    public List<GraphNode> Nodes { get; init; } = [];
    public List<GraphEdge> Edges { get; init; } = [];

    /// <summary>
    /// Private; read only by the weighted AddEdge to find or create the surplus nodes.
    /// </summary>
    private string StartNodeName { get; set; }
    private string EndNodeName { get; set; }

    /// <summary>
    /// Unweighted add: a repeated name raises Count by one. For example, three calls for A give
    /// Count 3 and three durations.
    /// </summary>
    public void AddNode(string nodeName, int duration = 0, bool isGrayNode = false)
    {
        // Nodes are matched on Id, which equals the name; Name is set to the same string on
        // creation.
        var node = Nodes.FirstOrDefault(n => n.Id == nodeName);
        if (node != null)
        {
            node.Count++;
            node.IsGrayFeatures.Add(isGrayNode);
            node.Durations.Add(duration);
        }
        else
        {
            Nodes.Add(new GraphNode
            {
                Id = nodeName,
                Count = 1,
                Name = nodeName,
                Durations = [duration],
                IsGrayFeatures = [isGrayNode]
            });
        }
    }

    /// <summary>
    /// Unweighted edge add matched on Source and Target, so A→B and B→A become two separate edges.
    /// A repeat raises Count by one.
    /// </summary>
    public void AddEdge(string source, string target, int duration = 0, bool isGrayEdge = false)
    {
        var edge = Edges.FirstOrDefault(e => e.Source == source && e.Target == target);
        if (edge != null)
        {
            edge.Count++;
            edge.IsGrayFeatures.Add(isGrayEdge);
            edge.Durations.Add(duration);
        }
        else
        {
            // Id is the source and target joined by a hyphen, e.g. A-B; lookups never use it.
            Edges.Add(new GraphEdge
            {
                Id = source + "-" + target,
                Count = 1,
                Source = source,
                Target = target,
                Durations = [duration],
                IsGrayFeatures = [isGrayEdge]
            });
        }
    }

    /// <summary>
    /// Weighted add: Key is the node name and Value is added to Count, yet only one duration is
    /// appended. Example: ("A",5) with duration 10 and then ("A",3) with duration 20 give Count 8,
    /// Durations [10,20] and AvgDurationSeconds 15.
    /// </summary>
    public void AddNode(KeyValuePair<string, int> nodeItem, int duration = 0, bool isGrayNode = false)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeItem.Key);
        if (node != null)
        {
            node.Count += nodeItem.Value;
            node.IsGrayFeatures.Add(isGrayNode);
            node.Durations.Add(duration);
        }
        else
        {
            Nodes.Add(new GraphNode
            {
                Id = nodeItem.Key,
                Count = nodeItem.Value,
                Name = nodeItem.Key,
                Durations = [duration],
                IsGrayFeatures = [isGrayNode]
            });
        }
    }

    /// <summary>
    /// Merges the same way as the weighted AddNode, with name and weight passed separately. The
    /// weighted AddEdge calls it for a target surplus.
    /// </summary>
    public void AddStartNode(string nodeName, int weight, int duration = 0, bool isGrayNode = false)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeName);
        if (node != null)
        {
            node.Count += weight;
            node.IsGrayFeatures.Add(isGrayNode);
            node.Durations.Add(duration);
        }
        else
        {
            Nodes.Add(new GraphNode
            {
                Id = nodeName,
                Count = weight,
                Name = nodeName,
                Durations = [duration],
                IsGrayFeatures = [isGrayNode]
            });
        }
    }

    /// <summary>
    /// Same body as AddStartNode. The weighted AddEdge uses it to create or grow the end node.
    /// </summary>
    public void AddEndNode(string nodeName, int weight, int duration = 0, bool isGrayNode = false)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeName);
        if (node != null)
        {
            node.Count += weight;
            node.IsGrayFeatures.Add(isGrayNode);
            node.Durations.Add(duration);
        }
        else
        {
            Nodes.Add(new GraphNode
            {
                Id = nodeName,
                Count = weight,
                Name = nodeName,
                Durations = [duration],
                IsGrayFeatures = [isGrayNode]
            });
        }
    }

    /// <summary>
    /// Values are the two nodes' counts. The edge gains the smaller one; a target surplus then
    /// arrives from the start node and a source surplus leaves to the end node.
    /// </summary>
    public void AddEdge(KeyValuePair<string, int> source, KeyValuePair<string, int> target, int duration = 0,
        bool isGrayEdge = false)
    {
        // Looked up once before branching; each branch either merges into this edge or creates it.
        var edge = Edges.FirstOrDefault(e => e.Source == source.Key && e.Target == target.Key);
        // Target seen more often. Example: (A,5) and (B,8) give A→B plus 5, Start→B plus 3 and the
        // start node's Count plus 3.
        if (source.Value < target.Value)
        {
            if (edge != null)
            {
                edge.Count += source.Value;
                edge.IsGrayFeatures.Add(isGrayEdge);
                edge.Durations.Add(duration);
            }
            else
            {
                Edges.Add(new GraphEdge
                {
                    Id = source.Key + "-" + target.Key,
                    Count = source.Value,
                    Source = source.Key,
                    Target = target.Key,
                    Durations = [duration],
                    IsGrayFeatures = [isGrayEdge]
                });
            }

            // Found by Name, not created: the start node must already be in Nodes, or startNode is
            // null and the next line throws NullReferenceException.
            var startNode = Nodes.Find(n => n.Name == StartNodeName);

            AddEdgeFromStart(startNode.Name, target.Key, target.Value - source.Value, duration, isGrayEdge);
            AddStartNode(startNode.Name, target.Value - source.Value, duration, isGrayEdge);
        }
        else if (source.Value > target.Value)
        {
            // Source seen more often. Example: (A,8) and (B,5) give A→B plus 5, the end node's
            // Count plus 3 and A→End plus 3.
            if (edge != null)
            {
                edge.Count += target.Value;
                edge.IsGrayFeatures.Add(isGrayEdge);
                edge.Durations.Add(duration);
            }
            else
            {
                Edges.Add(new GraphEdge
                {
                    Id = source.Key + "-" + target.Key,
                    Count = target.Value,
                    Source = source.Key,
                    Target = target.Key,
                    Durations = [duration],
                    IsGrayFeatures = [isGrayEdge]
                });
            }

            // Unlike the start branch, this creates the end node if it is missing, with duration
            // 0, so the Find below locates it.
            AddEndNode(EndNodeName, source.Value - target.Value, 0, isGrayEdge);
            var endNode = Nodes.Find(n => n.Name == EndNodeName);

            AddEdgeToEnd(source.Key, endNode.Name, source.Value - target.Value, duration, isGrayEdge);
        }
        else
        {
            // Equal counts: only the direct edge changes, by the shared value, and nothing goes
            // through the start or end node.
            if (edge != null)
            {
                edge.Count += target.Value;
                edge.IsGrayFeatures.Add(isGrayEdge);
                edge.Durations.Add(duration);
            }
            else
            {
                Edges.Add(new GraphEdge
                {
                    Id = source.Key + "-" + target.Key,
                    Count = target.Value,
                    Source = source.Key,
                    Target = target.Key,
                    Durations = [duration],
                    IsGrayFeatures = [isGrayEdge]
                });
            }
        }
    }

    /// <summary>
    /// Adds the given weight, not one, to an edge leaving the start node; the weighted AddEdge uses
    /// it for a target surplus.
    /// </summary>
    public void AddEdgeFromStart(string start, string target, int weight, int duration = 0, bool isGrayEdge = false)
    {
        var edge = Edges.FirstOrDefault(e => e.Source == start && e.Target == target);
        if (edge != null)
        {
            edge.Count += weight;
            edge.IsGrayFeatures.Add(isGrayEdge);
            edge.Durations.Add(duration);
        }
        else
        {
            Edges.Add(new GraphEdge
            {
                Id = start + "-" + target,
                Count = weight,
                Source = start,
                Target = target,
                Durations = [duration],
                IsGrayFeatures = [isGrayEdge]
            });
        }
    }

    /// <summary>
    /// Mirror of AddEdgeFromStart for edges into the end node, used for a source surplus.
    /// </summary>
    public void AddEdgeToEnd(string source, string end, int weight, int duration = 0, bool isGrayEdge = false)
    {
        var edge = Edges.FirstOrDefault(e => e.Source == source && e.Target == end);
        if (edge != null)
        {
            edge.Count += weight;
            edge.IsGrayFeatures.Add(isGrayEdge);
            edge.Durations.Add(duration);
        }
        else
        {
            Edges.Add(new GraphEdge
            {
                Id = source + "-" + end,
                Count = weight,
                Source = source,
                Target = end,
                Durations = [duration],
                IsGrayFeatures = [isGrayEdge]
            });
        }
    }
}

/// <summary>
/// Pairs a source action Guid with the map node built for it; CreatedNode is nullable.
/// </summary>
public class TempExistNode
{
    public Guid SourceActionId { get; set; }
    public CompiledMapNode? CreatedNode { get; set; }
}

/// <summary>
/// Connector between two map nodes, held both as nullable node references and as Guids, with its
/// waypoints.
/// </summary>
public class TempExistConnector
{
    public Guid Id { get; set; }
    public CompiledMapNode? From { get; set; }
    public CompiledMapNode? To { get; set; }
    public Guid FromId { get; set; }
    public Guid ToId { get; set; }

    public List<CompiledMapConnectorWaypoint> Waypoints { get; set; } = [];
}
