/*
 * Turns a resolved hierarchy of BPMN maps into one directly-follows graph whose nodes are activity
 * labels. Expand walks a map's nodes and registers activities and pass-through nodes in a shared
 * ExpandedGraph. It recurses into subprocess maps it can inline, wires them in through
 * "#in"/"#out" pass-through nodes, and then adds the map's connectors. Each Expand call reports
 * the activities reachable from the map's start and end, which the parent uses as the subprocess
 * boundary. Flatten then collapses pass-through chains into label-to-label edges and returns, per
 * label, its subprocess path and every map node that carries it.
 */
using WelveLia.AI.Models.Comparison;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Сворачивает иерархию карт в плоский DFG. Каждый узел получает уникальный идентификатор
/// вида КартаId:УзелId. Подпроцесс с резолвленной подкартой уровня процесса инлайнится через границу
/// входа/выхода; для задачной карты, нерезолвленной подкарты и цикла вложенности узел подпроцесса сам
/// становится активностью. События и прочие узлы — pass-through и в DFG не попадают.
/// </summary>
public sealed class BpmnGraphFlattener
{
    public BpmnFlattenResult Flatten(ResolvedMapHierarchy hierarchy)
    {
        var emptyDfg = new DirectlyFollowsGraph(Array.Empty<DfgNode>(), Array.Empty<DfgEdge>());

        // Корень отсутствует в иерархии: flattening невозможен, возвращаем пустой граф.
        if (hierarchy.MapsById.Count == 0 || !hierarchy.MapsById.ContainsKey(hierarchy.RootMapId))
        {
            return new BpmnFlattenResult(
                emptyDfg,
                new Dictionary<string, IReadOnlyList<string>>(),
                new Dictionary<string, IReadOnlyList<MapNodeRef>>(),
                hierarchy.IsTruncated);
        }

        // graph, pathBySid and anchorsByLabel are filled in place by every recursive Expand call;
        // sids are "map:node" strings, so nodes from different maps never collide.
        var graph = new ExpandedGraph();
        var pathBySid = new Dictionary<string, IReadOnlyList<string>>();
        var anchorsByLabel = new Dictionary<string, List<MapNodeRef>>();

        // The root starts with an empty path and a fresh visited set, and that one set is shared
        // down the whole recursion.
        var rootExpansion = Expand(
            hierarchy.RootMapId, hierarchy, graph, pathBySid, anchorsByLabel,
            pathPrefix: Array.Empty<string>(), visitedMaps: new HashSet<Guid>());

        // Start and end flags are decided per label: if any sid carrying a label is an entry (or
        // exit) activity of the root map, the merged node is marked as start (or end).
        var rootEntryLabels = rootExpansion.EntryActivitySids.Select(sid => graph.ActivityLabels[sid]).ToHashSet();
        var rootExitLabels = rootExpansion.ExitActivitySids.Select(sid => graph.ActivityLabels[sid]).ToHashSet();

        // Activities with the same label in different maps or positions merge into one DFG node;
        // counts and durations are set to zero here.
        var nodes = graph.ActivityLabels.Values
            .Distinct()
            .Select(label => new DfgNode(label, 0, TimeSpan.Zero,
                IsStart: rootEntryLabels.Contains(label),
                IsEnd: rootExitLabels.Contains(label)))
            .ToList();

        // Edges are deduplicated on label pairs, so parallel paths between the same labels give
        // one edge, and an activity reaching another with the same label yields a self-loop.
        var edgeKeys = new HashSet<(string From, string To)>();
        foreach (var (fromSid, fromLabel) in graph.ActivityLabels)
        {
            // The walk starts from the successors, not from fromSid itself, because
            // SkipWalkToActivities stops at the first activity and would return fromSid alone.
            // Example: A → Sub#in → X and Y → Sub#out → B yield edges A→X and Y→B.
            foreach (var reachableSid in graph.SkipWalkToActivities(graph.Successors(fromSid), forward: true))
                edgeKeys.Add((fromLabel, graph.ActivityLabels[reachableSid]));
        }
        var edges = edgeKeys.Select(key => new DfgEdge(key.From, key.To, 0, TimeSpan.Zero)).ToList();

        // Keyed by label: when one label occurs at several sids, the path of the last one
        // enumerated wins.
        var activityPaths = new Dictionary<string, IReadOnlyList<string>>();
        foreach (var (sid, label) in graph.ActivityLabels)
            activityPaths[label] = pathBySid.TryGetValue(sid, out var path) ? path : Array.Empty<string>();

        var anchors = anchorsByLabel.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<MapNodeRef>)pair.Value);

        return new BpmnFlattenResult(
            new DirectlyFollowsGraph(nodes, edges), activityPaths, anchors, hierarchy.IsTruncated);
    }

    private MapExpansion Expand(
        Guid mapId,
        ResolvedMapHierarchy hierarchy,
        ExpandedGraph graph,
        Dictionary<string, IReadOnlyList<string>> pathBySid,
        Dictionary<string, List<MapNodeRef>> anchorsByLabel,
        IReadOnlyList<string> pathPrefix,
        HashSet<Guid> visitedMaps)
    {
        var map = hierarchy.MapsById[mapId];
        // The set is shared across the whole flattening and is never cleared, so a map already
        // expanded anywhere, not only on the current nesting chain, is not inlined again; such a
        // subprocess node then becomes an activity.
        visitedMaps.Add(mapId);

        // entryNodeSid and exitNodeSid map each node of this map to the sid a connector should
        // enter or leave; they differ only for inlined subprocesses (#in versus #out).
        var entryNodeSid = new Dictionary<Guid, string>();
        var exitNodeSid = new Dictionary<Guid, string>();
        var startSids = new List<string>();
        var endSids = new List<string>();
        var allEntrySids = new List<string>();
        var allExitSids = new List<string>();

        foreach (var node in map.Nodes)
        {
            var sid = Sid(mapId, node.NodeId);
            switch (node.Kind)
            {
                case BpmnNodeKind.Activity:
                    graph.AddActivity(sid, node.Label);
                    // Root activities get an empty path; inside an inlined subprocess the path
                    // lists the labels of the enclosing subprocess nodes, outermost first.
                    pathBySid[sid] = pathPrefix;
                    AddAnchor(anchorsByLabel, node.Label, mapId, node.NodeId);
                    entryNodeSid[node.NodeId] = sid;
                    exitNodeSid[node.NodeId] = sid;
                    break;

                case BpmnNodeKind.Subprocess:
                    if (CanInline(node, hierarchy, visitedMaps))
                    {
                        var childPath = pathPrefix.Append(node.Label).ToList();
                        // The recursive call adds the child map's nodes and edges to the same
                        // graph before the boundary nodes below exist.
                        var inner = Expand(node.NestedMapId!.Value, hierarchy, graph, pathBySid, anchorsByLabel, childPath, visitedMaps);
                        // Connectors into the subprocess land on #in, which points to the child's
                        // entry activities; the child's exit activities point to #out, from which
                        // outgoing connectors leave. If the child has no reachable activities, #in
                        // gets no successors and flow through the subprocess yields no edges.
                        var innerEntry = sid + "#in";
                        var innerExit = sid + "#out";
                        graph.AddPassThrough(innerEntry);
                        graph.AddPassThrough(innerExit);
                        foreach (var childEntry in inner.EntryActivitySids)
                            graph.AddEdge(innerEntry, childEntry);
                        foreach (var childExit in inner.ExitActivitySids)
                            graph.AddEdge(childExit, innerExit);
                        entryNodeSid[node.NodeId] = innerEntry;
                        exitNodeSid[node.NodeId] = innerExit;
                    }
                    else
                    {
                        // Подпроцесс не инлайнится (задачная карта, не резолвлена или цикл вложенности) —
                        // узел сам исполняемый, его поддерево не разворачивается.
                        graph.AddActivity(sid, node.Label);
                        pathBySid[sid] = pathPrefix;
                        AddAnchor(anchorsByLabel, node.Label, mapId, node.NodeId);
                        entryNodeSid[node.NodeId] = sid;
                        exitNodeSid[node.NodeId] = sid;
                    }
                    break;

                default:
                    // Events, gateways and any other kinds stay pass-through nodes so walks can
                    // cross them; they never become DFG nodes.
                    graph.AddPassThrough(sid);
                    entryNodeSid[node.NodeId] = sid;
                    exitNodeSid[node.NodeId] = sid;
                    if (node.Kind == BpmnNodeKind.StartEvent)
                        startSids.Add(sid);
                    else if (node.Kind == BpmnNodeKind.EndEvent)
                        endSids.Add(sid);
                    break;
            }

            // Все узлы карты — кандидаты в fallback-границу на случай отсутствия StartEvent/EndEvent.
            allEntrySids.Add(entryNodeSid[node.NodeId]);
            allExitSids.Add(exitNodeSid[node.NodeId]);
        }

        var connectorTargets = new HashSet<string>();
        var connectorSources = new HashSet<string>();
        foreach (var connector in map.Connectors)
        {
            // Connectors whose ends are not nodes of this map are dropped, because both lookups
            // use this map's own dictionaries.
            if (exitNodeSid.TryGetValue(connector.FromNodeId, out var fromSid)
                && entryNodeSid.TryGetValue(connector.ToNodeId, out var toSid))
            {
                graph.AddEdge(fromSid, toSid);
                connectorSources.Add(fromSid);
                connectorTargets.Add(toSid);
            }
        }

        // Начало/конец графа карты: структурные StartEvent/EndEvent — надёжный источник границы.
        // Если StartEvent на карте нет, fallback — узлы карты без входящего коннектора; аналогично для EndEvent.
        var entries = startSids.Count > 0
            ? startSids
            : allEntrySids.Where(sid => !connectorTargets.Contains(sid)).ToList();
        // Example: Start → gateway → A and gateway → B gives entry activities {A, B}; an entry
        // that is itself an activity is returned as is.
        var entryActivitySids = graph.SkipWalkToActivities(entries, forward: true);

        var exits = endSids.Count > 0
            ? endSids
            : allExitSids.Where(sid => !connectorSources.Contains(sid)).ToList();
        // The exit walk goes backward over incoming edges, so from an EndEvent behind a gateway it
        // reaches the last activity of each branch, and through #out it reaches the child's exit
        // activities.
        var exitActivitySids = graph.SkipWalkToActivities(exits, forward: false);

        return new MapExpansion(entryActivitySids, exitActivitySids);
    }

    /// <summary>
    /// Collects every (map, node) position of a label, so a label present in several maps keeps all
    /// its positions.
    /// </summary>
    private static void AddAnchor(Dictionary<string, List<MapNodeRef>> anchors, string label, Guid mapId, Guid nodeId)
    {
        if (!anchors.TryGetValue(label, out var list))
            anchors[label] = list = new List<MapNodeRef>();
        list.Add(new MapNodeRef(mapId, nodeId));
    }

    /// <summary>
    /// Inlining needs a nested map id that resolved in the hierarchy, is not task-level and has not
    /// been expanded yet; in every other case the subprocess is treated as an activity.
    /// </summary>
    private static bool CanInline(ResolvedMapNode node, ResolvedMapHierarchy hierarchy, HashSet<Guid> visitedMaps)
    {
        if (node.NestedMapId is not { } nestedMapId) return false;
        if (!hierarchy.MapsById.TryGetValue(nestedMapId, out var nestedMap)) return false;
        if (nestedMap.IsTaskLevel) return false;
        return !visitedMaps.Contains(nestedMapId); // взаимная ссылка/цикл Subprocess→карта→Subprocess
    }

    /// <summary>
    /// The "N" format writes each Guid as 32 hex digits without hyphens, so the colon and the
    /// "#in"/"#out" suffixes cannot clash with Guid text.
    /// </summary>
    private static string Sid(Guid mapId, Guid nodeId) => $"{mapId:N}:{nodeId:N}";

    /// <summary>Плоский граф с passthrough-якорями: узлы и рёбра добавляются раздельно, ребро
    /// узлов не добавляет.</summary>
    private sealed class ExpandedGraph
    {
        /// <summary>
        /// _activityLabels maps activity sids to labels and _passThrough holds non-activity sids;
        /// _adjacency and _reverse keep each edge in both directions so walks can go forward or
        /// backward, and duplicate edges stay as repeated entries.
        /// </summary>
        private readonly Dictionary<string, string> _activityLabels = new();
        private readonly HashSet<string> _passThrough = new();
        private readonly Dictionary<string, List<string>> _adjacency = new();
        private readonly Dictionary<string, List<string>> _reverse = new();

        public IReadOnlyDictionary<string, string> ActivityLabels => _activityLabels;

        /// <summary>
        /// Re-adding a sid overwrites its label.
        /// </summary>
        public void AddActivity(string sid, string label) => _activityLabels[sid] = label;
        public void AddPassThrough(string sid) => _passThrough.Add(sid);

        public void AddEdge(string from, string to)
        {
            if (!_adjacency.TryGetValue(from, out var outList)) _adjacency[from] = outList = new List<string>();
            outList.Add(to);
            if (!_reverse.TryGetValue(to, out var inList)) _reverse[to] = inList = new List<string>();
            inList.Add(from);
        }

        public bool IsActivity(string sid) => _activityLabels.ContainsKey(sid);
        public bool IsKnown(string sid) => _activityLabels.ContainsKey(sid) || _passThrough.Contains(sid);

        public IReadOnlyList<string> Successors(string sid) => _adjacency.TryGetValue(sid, out var list) ? list : Array.Empty<string>();
        public IReadOnlyList<string> Predecessors(string sid) => _reverse.TryGetValue(sid, out var list) ? list : Array.Empty<string>();

        /// <summary>Обход через pass-through-узлы до ближайших выполнимых активностей: forward —
        /// по исходящим рёбрам, backward — по входящим.</summary>
        public HashSet<string> SkipWalkToActivities(IEnumerable<string> startSids, bool forward)
        {
            // Breadth-first: visited stops cycles through pass-through nodes, and an activity is
            // collected without being expanded, so only the nearest activity on each path is
            // returned. Start sids that are already activities are returned as themselves.
            var reachableActivities = new HashSet<string>();
            var visited = new HashSet<string>();
            var queue = new Queue<string>(startSids);
            while (queue.Count > 0)
            {
                var sid = queue.Dequeue();
                if (!visited.Add(sid)) continue;
                if (IsActivity(sid))
                {
                    reachableActivities.Add(sid);
                    continue;
                }
                foreach (var next in forward ? Successors(sid) : Predecessors(sid))
                    queue.Enqueue(next);
            }
            return reachableActivities;
        }
    }

    /// <summary>
    /// Entry and exit activity sids of one expanded map: the parent wires them to #in/#out, and for
    /// the root they set the start and end flags.
    /// </summary>
    private sealed record MapExpansion(HashSet<string> EntryActivitySids, HashSet<string> ExitActivitySids);
}
