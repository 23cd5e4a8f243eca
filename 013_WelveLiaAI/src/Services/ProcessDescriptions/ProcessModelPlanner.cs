/*
 * Turns a process model snapshot into facts and into self-contained fragments that fit a token
 * budget. The constructor indexes nodes by id and numbers connected components once. GetFacts
 * splits each node and connector from its properties and lists comments. BuildFragment expands any
 * set of facts into the nodes and connectors needed to read them, and Partition groups facts
 * greedily so that each serialized fragment stays within budget. When wholeMap is false, the
 * target selection must exist in the snapshot and is carried into every fragment.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.AI.Services.ProcessDescriptions;

public sealed class ProcessModelPlanner
{
    /// <summary>
    /// Web defaults give camelCase names, and the relaxed encoder leaves non-ASCII and
    /// HTML-sensitive characters unescaped. Serialize uses these options, so Partition measures
    /// tokens on exactly this text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Node lookup by id. ToDictionary throws in the constructor if two nodes share an id.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, ProcessModelNode> _nodes;
    /// <summary>
    /// Component number, starting at 1, for each node that BuildComponents takes into the graph.
    /// Nodes it leaves out have no entry.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, int> _components;
    /// <summary>
    /// When true, the target selection is neither validated nor added to fragments.
    /// </summary>
    private readonly bool _wholeMap;
    private readonly ProcessModelSnapshot _model;
    private readonly ProcessModelTarget _target;

    public ProcessModelPlanner(ProcessModelSnapshot snapshot, ProcessModelTarget target, bool wholeMap)
    {
        _model = snapshot;
        _target = target;
        _wholeMap = wholeMap;
        _nodes = snapshot.Nodes.ToDictionary(node => node.Id);
        _components = BuildComponents(_model);
    }

    public IReadOnlyList<ProcessModelFact> GetFacts()
    {
        // Every selected node and connector id must exist in the snapshot. This check runs on each
        // call, including the one Partition makes.
        if (!_wholeMap && (
                _target.NodeIds.Any(id => !_nodes.ContainsKey(id)) ||
                _target.ConnectorIds.Any(id => !_model.Connectors.Any(connector => connector.Id == id))))
            throw new ArgumentException("The selection contains elements outside the selected state.");

        var facts = new List<ProcessModelFact>();

        foreach (var node in _model.Nodes)
        {
            // The node fact carries the node with an empty property list. Each property becomes
            // its own fact keyed by node id and template id, so Partition can split one node's
            // properties across fragments.
            facts.Add(new ProcessModelFact($"node:{node.Id}", "node", node.Id, node with { Properties = [] }));
            facts.AddRange(node.Properties.Select(property =>
                new ProcessModelFact($"node:{node.Id}:property:{property.TemplateId}", "property", node.Id, property)));
        }

        foreach (var connector in _model.Connectors)
        {
            facts.Add(new ProcessModelFact($"connector:{connector.Id}", "connector", connector.Id,
                connector with { Properties = [] }));
            facts.AddRange(connector.Properties.Select(property =>
                new ProcessModelFact($"connector:{connector.Id}:property:{property.TemplateId}", "property",
                    connector.Id, property)));
        }

        // Comments get no element id. BuildFragment reads the ids they point at from the comment
        // value instead.
        facts.AddRange(_model.Comments.Select(comment =>
            new ProcessModelFact($"comment:{comment.Id}", "comment", null, comment)));

        return facts;
    }

    public ProcessModelFragment BuildFragment(IReadOnlyList<ProcessModelFact> facts)
    {
        // Starts from every element a fact belongs to, plus the elements that comment facts
        // reference.
        var ids = facts.Select(fact => fact.ElementId).OfType<Guid>().ToHashSet();
        foreach (var comment in facts.Select(fact => fact.Value).OfType<ProcessModelComment>())
            ids.UnionWith(comment.ElementIds);

        if (!_wholeMap)
        {
            ids.UnionWith(_target.NodeIds);
            ids.UnionWith(_target.ConnectorIds);
        }

        // Boundary nodes attached to an included parent come along. ToArray materializes the query
        // before ids is modified.
        ids.UnionWith(_model.Nodes
            .Where(node => node.IsBoundary && node.ParentId is { } parentId && ids.Contains(parentId))
            .Select(node => node.Id)
            .ToArray());
        // A connector is kept if it is selected or touches any included element, and its endpoints
        // are added so no connector dangles. For example, a fact for task T pulls in edge S->T and
        // node S.
        var connectors = _model.Connectors
            .Where(c => ids.Contains(c.Id) || ids.Contains(c.SourceId) || ids.Contains(c.TargetId))
            .ToArray();
        ids.UnionWith(connectors.SelectMany(connector => (Guid[])[connector.SourceId, connector.TargetId]));

        // Gateways are expanded with all their connectors so branching reads whole. Only gateways
        // already in ids at this point are expanded, not ones reached through the connectors added
        // here.
        var gateways = _model.Nodes
            .Where(node => ids.Contains(node.Id) && BpmnElements.GatewayElements.Contains(node.Type))
            .Select(node => node.Id)
            .ToHashSet();
        connectors = connectors
            .Concat(_model.Connectors.Where(connector => gateways.Contains(connector.SourceId) || gateways.Contains(connector.TargetId)))
            .DistinctBy(connector => connector.Id)
            .ToArray();
        ids.UnionWith(connectors.SelectMany(connector => (Guid[])[connector.SourceId, connector.TargetId]));

        // Adds every ancestor of each included node so nesting can be rendered, and iterating a
        // copy lets the loop add to ids. A parent seen twice on one chain means a containment
        // cycle and throws.
        foreach (var id in ids.ToArray())
        {
            var visited = new HashSet<Guid>();
            var current = id;
            while (_nodes.TryGetValue(current, out var node) && node.ParentId is { } parentId)
            {
                if (!visited.Add(parentId)) throw new InvalidOperationException("Cyclic containment in the process model.");
                ids.Add(parentId);
                current = parentId;
            }
        }

        // Structure is sent without properties, so property values reach the fragment only through
        // the facts themselves.
        var nodes = _model.Nodes.Where(node => ids.Contains(node.Id)).Select(node => node with { Properties = [] }).ToArray();
        connectors = connectors.Select(connector => connector with { Properties = [] }).ToArray();

        // ComponentCount covers the whole model, while Connectivity lists components only for
        // elements in this fragment.
        return new(_model.Title, facts, nodes, connectors,
            _wholeMap ? [] : _target.NodeIds, _wholeMap ? [] : _target.ConnectorIds)
        {
            ComponentCount = _components.Values.Distinct().Count(),
            Connectivity = _components.Where(pair => ids.Contains(pair.Key))
                .Select(pair => new NodeConnectivity(pair.Key, pair.Value)).ToArray()
        };
    }

    /// <summary>
    /// Facts are taken in GetFacts order, and an empty model yields no partitions.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<ProcessModelFact>> Partition(int inputBudget, Func<string, int> countTokens)
    {
        var partitions = new List<IReadOnlyList<ProcessModelFact>>();
        var current = new List<ProcessModelFact>();
        foreach (var fact in GetFacts())
        {
            current.Add(fact);
            // Each added fact triggers a rebuild and re-measure of the whole fragment. With budget
            // 100, if [a], [a,b] and [a,b,c] cost 40, 90 and 120, then [a,b] is flushed and c
            // opens the next group.
            if (countTokens(Serialize(BuildFragment(current))) <= inputBudget) continue;

            current.RemoveAt(current.Count - 1);
            if (current.Count > 0) partitions.Add(current.ToArray());
            current = [fact];
            // A fact whose fragment alone exceeds the budget can never be placed, so this throws.
            if (countTokens(Serialize(BuildFragment(current))) > inputBudget)
                throw new InvalidOperationException("A coherent model fragment exceeds the configured context budget.");
        }
        if (current.Count > 0) partitions.Add(current.ToArray());
        return partitions;
    }

    private static Dictionary<Guid, int> BuildComponents(ProcessModelSnapshot model)
    {
        // linked holds every connector endpoint, and containers holds nodes that have at least one
        // non-boundary child.
        var linked = model.Connectors.SelectMany(edge => (Guid[])[edge.SourceId, edge.TargetId]).ToHashSet();
        var containers = model.Nodes.Where(node => !node.IsBoundary).Select(node => node.ParentId).OfType<Guid>().ToHashSet();
        // A node joins the graph if a connector touches it, or if it has no non-boundary children
        // and is not a container type. Excluded containers get no component.
        var adjacency = model.Nodes
            .Where(node => linked.Contains(node.Id) || (!containers.Contains(node.Id) &&
                                                         !BpmnElements.AllContainerElements.Contains(node.Type)))
            .ToDictionary(node => node.Id, _ => new HashSet<Guid>());
        // Links only when both ends are in the graph, so edges to excluded nodes are dropped.
        void Connect(Guid source, Guid target)
        {
            if (!adjacency.TryGetValue(source, out var sourceEdges) || !adjacency.TryGetValue(target, out var targetEdges))
                return;
            sourceEdges.Add(target); targetEdges.Add(source);
        }
        foreach (var connector in model.Connectors) Connect(connector.SourceId, connector.TargetId);
        // Boundary nodes share the component of their parent.
        foreach (var child in model.Nodes.Where(node => node.IsBoundary && node.ParentId is not null))
            Connect(child.Id, child.ParentId!.Value);

        var result = new Dictionary<Guid, int>();
        var component = 0;
        // Breadth-first search labels everything reachable from each unlabelled node with the next
        // number, so an isolated node gets a component of its own.
        foreach (var id in adjacency.Keys)
        {
            if (result.ContainsKey(id)) continue;
            component++;
            var queue = new Queue<Guid>();
            queue.Enqueue(id);
            result.Add(id, component);
            while (queue.TryDequeue(out var current))
            {
                foreach (var next in adjacency[current])
                    if (result.TryAdd(next, component)) queue.Enqueue(next);
            }
        }
        return result;
    }

    public static string Serialize(ProcessModelFragment fragment) => JsonSerializer.Serialize(fragment, JsonOptions);
}
