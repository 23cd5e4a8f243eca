/*
 * Turns a resolved hierarchy of BPMN maps into a flat control-flow graph that keeps only
 * activities, gateways and root-level start and end events. Expand walks the root map recursively
 * and registers each node in a shared RawGraph, either as a real node or as a pass-through key,
 * then adds edges for the map's connectors. An inlined subprocess contributes a pair of
 * pass-through entry and exit keys that are wired to the nested map's start and end events.
 * Extract then collapses every chain of pass-through keys, so that each final edge joins two real
 * nodes.
 */
using WelveLia.AI.Models.Comparison;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Проекция BPMN-иерархии в управляющий граф: активности и шлюзы (эксклюзивные,
/// параллельные, инклюзивные) — реальные узлы; старт и окончание реальны только
/// в корневой карте, прочие узлы проходят насквозь. Подпроцесс раскрывается вглубь
/// вложенной карты по ссылке NestedMapId, если она есть, не уровня задачи и ещё
/// не посещена; иначе подпроцесс считается обычной активностью.
/// </summary>
public sealed class BpmnControlFlowExtractor
{
    public BpmnControlFlowGraph Extract(ResolvedMapHierarchy hierarchy)
    {
        // A hierarchy with no maps, or whose root id is not among them, yields an empty graph
        // instead of failing on the dictionary lookup in Expand.
        if (hierarchy.MapsById.Count == 0 || !hierarchy.MapsById.ContainsKey(hierarchy.RootMapId))
        {
            return new BpmnControlFlowGraph(
                Array.Empty<BpmnControlFlowNode>(),
                Array.Empty<BpmnControlFlowEdge>());
        }

        var raw = new RawGraph();
        // The visited set is shared across the whole recursion and never shrinks, so a nested map
        // is inlined at most once. A second subprocess pointing to the same map, or one pointing
        // back to the root, becomes a plain activity.
        Expand(hierarchy.RootMapId, hierarchy, raw, isRoot: true, new HashSet<Guid>());

        // Сбор рёбер: сквозные узлы обходятся, целевой узел всегда реальный.
        var edges = new HashSet<(string From, string To)>();
        // Edges leave only from real nodes. For example, root Start → pass-through X → Activity A
        // gives the edge Start→A, and the HashSet drops duplicates when several pass-through paths
        // reach the same target.
        foreach (var realSid in raw.RealNodes.Keys)
        {
            foreach (var target in raw.SkipWalkToReal(raw.Successors(realSid)))
                edges.Add((realSid, target));
        }

        return new BpmnControlFlowGraph(
            [.. raw.RealNodes.Values],
            [.. edges.Select(static key => new BpmnControlFlowEdge(key.From, key.To))]);
    }

    private void Expand(
        Guid mapId,
        ResolvedMapHierarchy hierarchy,
        RawGraph graph,
        bool isRoot,
        HashSet<Guid> visitedMaps)
    {
        var map = hierarchy.MapsById[mapId];
        // The map is marked before its nodes are walked, so a subprocess inside it cannot inline
        // this same map again.
        visitedMaps.Add(mapId);

        // Id узла карты -> ключ входа/выхода этого узла в графе.
        var entryBySource = new Dictionary<Guid, string>();
        // Entry and exit keys differ only for inlined subprocesses: incoming connectors must reach
        // the #in key and outgoing ones leave from #out. Every other node uses its own key for
        // both.
        var exitBySource = new Dictionary<Guid, string>();

        foreach (var node in map.Nodes)
        {
            var sid = Sid(mapId, node.NodeId);
            switch (node.Kind)
            {
                case BpmnNodeKind.Activity:
                    graph.AddReal(sid, BpmnNodeKind.Activity, node.Label);
                    entryBySource[node.NodeId] = exitBySource[node.NodeId] = sid;
                    break;

                case BpmnNodeKind.ExclusiveGateway:
                case BpmnNodeKind.ParallelGateway:
                case BpmnNodeKind.InclusiveGateway:
                    graph.AddReal(sid, node.Kind, node.Label);
                    entryBySource[node.NodeId] = exitBySource[node.NodeId] = sid;
                    break;

                case BpmnNodeKind.StartEvent when isRoot:
                    graph.AddReal(sid, BpmnNodeKind.StartEvent, node.Label);
                    entryBySource[node.NodeId] = exitBySource[node.NodeId] = sid;
                    break;

                case BpmnNodeKind.EndEvent when isRoot:
                    graph.AddReal(sid, BpmnNodeKind.EndEvent, node.Label);
                    entryBySource[node.NodeId] = exitBySource[node.NodeId] = sid;
                    break;

                // This guarded case must stay above the plain Subprocess case, which catches every
                // subprocess that CanInline rejects.
                case BpmnNodeKind.Subprocess when CanInline(node, hierarchy, visitedMaps):
                {
                    var nestedMapId = node.NestedMapId!.Value;
                    var inSid = sid + "#in";
                    var outSid = sid + "#out";
                    graph.AddPassThrough(inSid);
                    graph.AddPassThrough(outSid);

                    // The recursion registers the nested map's nodes and internal connectors.
                    // Because isRoot is false, its start and end events fall into the default case
                    // as pass-through keys.
                    Expand(nestedMapId, hierarchy, graph, isRoot: false, visitedMaps);

                    // Внутреннее начало/окончание не порождает узлов старта/окончания.
                    foreach (var innerNode in hierarchy.MapsById[nestedMapId].Nodes)
                    {
                        var innerSid = Sid(nestedMapId, innerNode.NodeId);
                        // Linking #in to each inner start and each inner end to #out lets the
                        // later skip walk pass from the outer predecessor through the nested map
                        // to the outer successor.
                        if (innerNode.Kind == BpmnNodeKind.StartEvent)
                            graph.AddEdge(inSid, innerSid);
                        else if (innerNode.Kind == BpmnNodeKind.EndEvent)
                            graph.AddEdge(innerSid, outSid);
                    }

                    entryBySource[node.NodeId] = inSid;
                    exitBySource[node.NodeId] = outSid;
                    break;
                }

                case BpmnNodeKind.Subprocess:
                    // Не раскрываемый подпроцесс считается обычной активностью.
                    graph.AddReal(sid, BpmnNodeKind.Activity, node.Label);
                    entryBySource[node.NodeId] = exitBySource[node.NodeId] = sid;
                    break;

                default:
                    // Прочие узлы, а также start/end вне корневой карты, проходят насквозь.
                    graph.AddPassThrough(sid);
                    entryBySource[node.NodeId] = exitBySource[node.NodeId] = sid;
                    break;
            }
        }

        foreach (var connector in map.Connectors)
        {
            // A connector is kept only when both of its endpoints are nodes of this map;
            // connectors that name unknown node ids are skipped.
            if (exitBySource.TryGetValue(connector.FromNodeId, out var from)
                && entryBySource.TryGetValue(connector.ToNodeId, out var to))
            {
                graph.AddEdge(from, to);
            }
        }
    }

    private static bool CanInline(ResolvedMapNode node, ResolvedMapHierarchy hierarchy, HashSet<Guid> visitedMaps) =>
        node.NestedMapId is { } nestedMapId
        && hierarchy.MapsById.TryGetValue(nestedMapId, out var nested)
        && !nested.IsTaskLevel
        && !visitedMaps.Contains(nestedMapId);

    /// <summary>Ключ узла графа: id карты и id узла.</summary>
    private static string Sid(Guid mapId, Guid nodeId) => $"{mapId:N}:{nodeId:N}";

    /// <summary>Промежуточное представление до схлопывания проходных сущностей.</summary>
    private sealed class RawGraph
    {
        private readonly Dictionary<string, BpmnControlFlowNode> _real = new();
        private readonly HashSet<string> _passThrough = [];
        private readonly Dictionary<string, List<string>> _adjacency = new();

        public IReadOnlyDictionary<string, BpmnControlFlowNode> RealNodes => _real;

        public void AddReal(string sid, BpmnNodeKind kind, string? label) =>
            _real[sid] = new BpmnControlFlowNode(sid, kind, label);

        public void AddPassThrough(string sid) => _passThrough.Add(sid);

        public void AddEdge(string from, string to)
        {
            if (!_adjacency.TryGetValue(from, out var targets))
                _adjacency[from] = targets = [];
            targets.Add(to);
        }

        public bool IsReal(string sid) => _real.ContainsKey(sid);

        public IReadOnlyList<string> Successors(string sid) =>
            _adjacency.TryGetValue(sid, out var targets) ? targets : Array.Empty<string>();

        /// <summary>Достижимые реальные узлы от целей сквозных/структурных сущностей.</summary>
        public HashSet<string> SkipWalkToReal(IEnumerable<string> startSids)
        {
            var result = new HashSet<string>();
            var visited = new HashSet<string>();
            // This is a breadth-first walk. Real nodes are recorded and not expanded further,
            // pass-through keys are replaced by their successors, and the visited set stops cycles
            // among pass-through keys. A pass-through key with no successors is a dead end and
            // contributes nothing.
            var queue = new Queue<string>(startSids);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!visited.Add(current)) continue;

                if (IsReal(current))
                    result.Add(current);
                else
                    foreach (var next in Successors(current)) queue.Enqueue(next);
            }

            return result;
        }
    }
}
