/*
 * Converts a BPMN control-flow graph into a Petri net with one initial and one final place, and
 * reports diagnostics alongside it. Each node is first mapped to a place or a transition, and its
 * output and input ports are recorded. Each edge then becomes one arc, or two arcs with a bridge
 * node between them when both ends are of the same kind. ResolveBoundary then picks or creates the
 * source and sink places by appending to the same shared lists, so it must run after the edges are
 * converted and before IsSound. IsSound checks reachability with the breadth-first Traverse, and
 * every warning added here also clears the reliability flag.
 */
using WelveLia.AI.Models.Comparison;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Детерминированное преобразование потока управления BPMN → Petri-сеть.
/// Активности и параллельные шлюзы становятся транзициями, эксклюзивные/инклюзивные
/// шлюзы и события — местами. Аппроксимации и структурные проблемы (неявные шлюзы,
/// отсутствие истока/стока, недостижимые узлы) отражаются в предупреждениях
/// <see cref="ConversionDiagnostics"/> и снимают признак надёжности.
/// </summary>
public sealed class BpmnToPetriNetConverter
{
    /// <summary>
    /// The Petri element a BPMN node stands for on one side of an edge, with the
    /// place-or-transition flag that decides arc direction or bridging.
    /// </summary>
    private readonly record struct Port(string Id, bool IsPlace);

    public (PetriNet Net, ConversionDiagnostics Diagnostics) Convert(BpmnControlFlowGraph graph)
    {
        var warnings = new List<string>();
        var places = new List<Place>();
        var transitions = new List<Transition>();
        var arcs = new List<Arc>();
        var reliable = true;

        // ports is looked up when a node is an edge source and incomingPorts when it is a target.
        // Start events get only an outgoing port and end events only an incoming one, so edges
        // into a start event or out of an end event are dropped. Node kinds outside the switch get
        // no port at all.
        var ports = new Dictionary<string, Port>(StringComparer.Ordinal);
        var incomingPorts = new Dictionary<string, Port>(StringComparer.Ordinal);
        var initialPlaces = new List<string>();
        var finalPlaces = new List<string>();

        foreach (var node in graph.Nodes)
        {
            switch (node.Kind)
            {
                case BpmnNodeKind.Activity:
                    var tid = $"t_{node.Id}";
                    transitions.Add(new Transition(tid, node.Label, false));
                    ports[node.Id] = incomingPorts[node.Id] = new Port(tid, false);
                    break;
                case BpmnNodeKind.ParallelGateway:
                    // Параллельный (AND) шлюз — обычная Petri-транзиция без предиката:
                    // fork разворачивается в несколько выходных arcs, join — в несколько
                    // входных. Отличие от activity — транзиция помечена как скрытая.
                    var gwTid = $"t_{node.Id}";
                    transitions.Add(new Transition(gwTid, node.Label, true));
                    ports[node.Id] = incomingPorts[node.Id] = new Port(gwTid, false);
                    break;
                case BpmnNodeKind.ExclusiveGateway:
                    var gid = $"p_{node.Id}";
                    places.Add(new Place(gid, node.Label));
                    ports[node.Id] = incomingPorts[node.Id] = new Port(gid, true);
                    break;
                case BpmnNodeKind.InclusiveGateway:
                    // Аппроксимация: инклюзивный шлюз моделируется как эксклюзивный.
                    var iid = $"p_{node.Id}";
                    places.Add(new Place(iid, node.Label));
                    ports[node.Id] = incomingPorts[node.Id] = new Port(iid, true);
                    warnings.Add($"Инклюзивный/комплексный шлюз '{node.Label}' аппроксимирован как эксклюзивный");
                    reliable = false;
                    break;
                case BpmnNodeKind.StartEvent:
                    var sid = $"p_{node.Id}";
                    places.Add(new Place(sid, node.Label));
                    ports[node.Id] = new Port(sid, true);
                    initialPlaces.Add(sid);
                    break;
                case BpmnNodeKind.EndEvent:
                    var eid = $"p_{node.Id}";
                    places.Add(new Place(eid, node.Label));
                    incomingPorts[node.Id] = new Port(eid, true);
                    finalPlaces.Add(eid);
                    break;
            }
        }

        // Degrees are counted over every edge, even those later skipped for lack of a port.
        // Endpoints that are not node ids are ignored, and duplicate node ids make ToDictionary
        // throw.
        var inDegree = graph.Nodes.ToDictionary(node => node.Id, _ => 0);
        var outDegree = graph.Nodes.ToDictionary(node => node.Id, _ => 0);
        foreach (var edge in graph.Edges)
        {
            if (outDegree.ContainsKey(edge.SourceId))
                outDegree[edge.SourceId]++;
            if (inDegree.ContainsKey(edge.TargetId))
                inDegree[edge.TargetId]++;
        }
        foreach (var activity in graph.Nodes.Where(static node => node.Kind == BpmnNodeKind.Activity))
        {
            // The activity stays a single transition, which consumes from every input and produces
            // to every output, so several in- or out-edges only mark the result as unreliable.
            if (inDegree[activity.Id] > 1 || outDegree[activity.Id] > 1)
            {
                warnings.Add($"Активность '{activity.Label}' имеет неявный шлюз (несколько входов/выходов)");
                reliable = false;
            }
        }

        // Рёбра место→транзиция и транзиция→место переносятся напрямую;
        // между двумя местами вставляется скрытая транзиция, между двумя транзициями — место.
        var bridges = 0;
        foreach (var edge in graph.Edges)
        {
            // Edges whose source has no outgoing port or whose target has no incoming port produce
            // no arcs.
            if (!ports.TryGetValue(edge.SourceId, out var src) || !incomingPorts.TryGetValue(edge.TargetId, out var dst))
                continue;

            // For example, an edge between two exclusive gateways (place to place) gets
            // t_bridge_0, and a following edge between two activities gets p_bridge_1. The shared
            // counter keeps bridge numbers unique across both kinds.
            if (src.IsPlace && !dst.IsPlace)
                arcs.Add(new Arc(src.Id, dst.Id, ArcDirection.PlaceToTransition));
            else if (!src.IsPlace && dst.IsPlace)
                arcs.Add(new Arc(src.Id, dst.Id, ArcDirection.TransitionToPlace));
            else if (src.IsPlace)
            {
                var trId = $"t_bridge_{bridges++}";
                transitions.Add(new Transition(trId, string.Empty, true));
                arcs.Add(new Arc(src.Id, trId, ArcDirection.PlaceToTransition));
                arcs.Add(new Arc(trId, dst.Id, ArcDirection.TransitionToPlace));
            }
            else
            {
                var plId = $"p_bridge_{bridges++}";
                places.Add(new Place(plId, null));
                arcs.Add(new Arc(src.Id, plId, ArcDirection.TransitionToPlace));
                arcs.Add(new Arc(plId, dst.Id, ArcDirection.PlaceToTransition));
            }
        }

        // Both calls append places, transitions and arcs to the lists passed in, so the net
        // returned below includes them.
        var initial = ResolveBoundary(initialPlaces, places, transitions, arcs, isSource: true, warnings, ref reliable);
        var final = ResolveBoundary(finalPlaces, places, transitions, arcs, isSource: false, warnings, ref reliable);
        if (!IsSound(places, transitions, arcs, initial, final))
        {
            warnings.Add("Petri-сеть не sound: есть недостижимые / не co-достижимые узлы");
            reliable = false;
        }

        return (new PetriNet(places, transitions, arcs, initial, final), new ConversionDiagnostics(reliable, warnings));
    }

    private static Place ResolveBoundary(
        IReadOnlyList<string> explicitBoundary,
        List<Place> places,
        List<Transition> transitions,
        List<Arc> arcs,
        bool isSource,
        List<string> warnings,
        ref bool reliable)
    {
        // Explicit start or end events take precedence. Only when there are none are places
        // inferred: places with no incoming arc for the source, and places with no outgoing arc
        // for the sink.
        var candidates = explicitBoundary.Count > 0
            ? explicitBoundary.ToList()
            : places
                .Select(static place => place.Id)
                .Where(id => isSource
                    ? arcs.All(arc => arc.TargetId != id)
                    : arcs.All(arc => arc.SourceId != id))
                .ToList();
        // Exactly one candidate is reused as is, and no new element is added.
        if (candidates.Count == 1)
            return places.First(place => place.Id == candidates[0]);

        // With zero or several candidates, a new boundary place is added; with zero it is left
        // without arcs.
        var boundaryId = isSource ? "p_source" : "p_sink";
        var boundary = new Place(boundaryId, null);
        places.Add(boundary);

        // An unconnected p_source has no successors, so every other node is unreachable and
        // IsSound will also fail.
        if (candidates.Count == 0)
        {
            warnings.Add(isSource
                ? "Petri-сеть не имеет истока"
                : "Petri-сеть не имеет стока");
            reliable = false;
            return boundary;
        }

        // For example, start events p_a and p_b give p_source → t_src_0 → p_a and p_source →
        // t_src_1 → p_b. A token in p_source then enables both hidden transitions, but only one
        // can fire.
        for (var i = 0; i < candidates.Count; i++)
        {
            var trId = $"t_{(isSource ? "src" : "snk")}_{i}";
            transitions.Add(new Transition(trId, string.Empty, true));
            if (isSource)
            {
                arcs.Add(new Arc(boundaryId, trId, ArcDirection.PlaceToTransition));
                arcs.Add(new Arc(trId, candidates[i], ArcDirection.TransitionToPlace));
            }
            else
            {
                arcs.Add(new Arc(candidates[i], trId, ArcDirection.PlaceToTransition));
                arcs.Add(new Arc(trId, boundaryId, ArcDirection.TransitionToPlace));
            }
        }
        return boundary;
    }

    /// <summary>
    /// The check is purely structural: it walks arcs as a directed graph and does not simulate
    /// markings or firing.
    /// </summary>
    private static bool IsSound(
        IReadOnlyList<Place> places,
        IReadOnlyList<Transition> transitions,
        IReadOnlyList<Arc> arcs,
        Place initial,
        Place final)
    {
        // Структурная проверка: каждый узел достижим из initial и может дойти до final.
        var successors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var predecessors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var arc in arcs)
        {
            // Parallel arcs add repeated entries to these lists, which Traverse tolerates because
            // it skips visited nodes.
            if (!successors.TryGetValue(arc.SourceId, out var successorList))
                successors[arc.SourceId] = successorList = [];
            successorList.Add(arc.TargetId);
            if (!predecessors.TryGetValue(arc.TargetId, out var predecessorList))
                predecessors[arc.TargetId] = predecessorList = [];
            predecessorList.Add(arc.SourceId);
        }

        // Bridge, boundary and hidden transitions are all included, so each must lie on some path
        // from initial to final.
        var allIds = places.Select(static place => place.Id)
            .Concat(transitions.Select(static transition => transition.Id))
            .ToHashSet(StringComparer.Ordinal);
        var reachable = Traverse(initial.Id, successors);
        var coReachable = Traverse(final.Id, predecessors);
        return allIds.All(id => reachable.Contains(id) && coReachable.Contains(id));
    }

    /// <summary>
    /// Breadth-first search that returns every id reachable from start, including start itself even
    /// when it has no adjacency entry.
    /// </summary>
    private static HashSet<string> Traverse(
        string start,
        IReadOnlyDictionary<string, List<string>> adjacency)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // A node can be enqueued several times, but it is expanded only the first time it is
            // dequeued, which also stops the walk on cycles.
            if (!visited.Add(current))
                continue;
            if (adjacency.TryGetValue(current, out var neighbors))
                foreach (var neighbor in neighbors)
                    queue.Enqueue(neighbor);
        }
        return visited;
    }
}
