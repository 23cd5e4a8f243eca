/*
 * Converts a process model snapshot into a ProcessOutline of participants, data items, ordered
 * steps and messages. Each element gets a short alias such as P1, D1 or S1. The constructor
 * indexes nodes by id, and Build runs the parts in a fixed order that all share the alias table.
 * Participants and data are aliased first, in snapshot order, so later lookups for steps and
 * messages reuse those aliases instead of minting new ones. AliasToElement reflects only the
 * aliases handed out so far, so it is filled only after Build has run.
 */
using System.Linq;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
/// Turns a process model snapshot into the compact, model-agnostic outline
/// the narration prompt is built from.
/// </summary>
public sealed class ProcessModelOutlineBuilder
{
    /// <summary>
    /// Connector types treated as control flow between steps; only these produce branches and drive
    /// the walk order.
    /// </summary>
    private static readonly HashSet<string> SequenceFlowTypes =
    [
        "Default",
        "DefaultSequenceFlow",
        "ConditionalSequenceFlow"
    ];

    /// <summary>
    /// Connector types reported as messages; these are the only types BuildMessages keeps.
    /// </summary>
    private static readonly HashSet<string> MessageFlowTypes =
    [
        "MessageFlow",
        "InitiatingMessageFlowWithDecorator",
        "NonInitiatingMessageFlowWithDecorator"
    ];

    /// <summary>
    /// Connector types that link a step to a data node; direction decides read versus write in
    /// DataLinks.
    /// </summary>
    private static readonly HashSet<string> DataFlowTypes =
    [
        "Association",
        "DataStoreReference"
    ];

    // Container types and start/end event kinds come from the shared BPMN
    // vocabulary in BpmnElements.
    private static readonly HashSet<string> ContainerTypes = BpmnElements.AllContainerElements.ToHashSet(StringComparer.Ordinal);
    private static readonly HashSet<string> StartEventTypes = BpmnElements.StartEventElements.ToHashSet(StringComparer.Ordinal);
    private static readonly HashSet<string> EndEventTypes = BpmnElements.EndEventElements.ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Node types that become outline data entries rather than steps.
    /// </summary>
    private static readonly HashSet<string> DataTypes =
    [
        "dataObject",
        "dataStorage",
        "inputData",
        "outputData"
    ];

    /// <summary>
    /// Snapshot whose nodes and connectors every Build step reads.
    /// </summary>
    private readonly ProcessModelSnapshot _snapshot;
    /// <summary>
    /// Node lookup by id, built once; ToDictionary throws if two nodes share an id.
    /// </summary>
    private readonly Dictionary<Guid, ProcessModelNode> _nodes;
    /// <summary>
    /// Element id to alias, shared by every Build step so one element keeps one alias across
    /// participants, steps, branches and messages.
    /// </summary>
    private readonly Dictionary<Guid, string> _aliases = [];

    public ProcessModelOutlineBuilder(ProcessModelSnapshot snapshot)
    {
        _snapshot = snapshot;
        _nodes = snapshot.Nodes.ToDictionary(node => node.Id);
    }

    /// <summary>
    /// Stable alias <see cref="Guid"/> for every node referenced by the
    /// outline, so the agent can resolve human-facing aliases back to the
    /// model elements they describe.
    /// </summary>
    public IReadOnlyDictionary<string, Guid> AliasToElement =>
        _aliases.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Order matters: participants and data must be aliased before steps and messages reference
    /// them.
    /// </summary>
    public ProcessOutline Build()
    {
        var participants = BuildParticipants();
        var data = BuildData();
        var steps = BuildSteps();
        var messages = BuildMessages(steps);

        return new ProcessOutline(
            _snapshot.Title,
            participants,
            steps,
            messages,
            data,
            StartStepAliases: steps
                .Where(step => StartEventTypes.Contains(step.Kind))
                .Select(step => step.Alias)
                .ToArray(),
            EndStepAliases: steps
                .Where(step => EndEventTypes.Contains(step.Kind))
                .Select(step => step.Alias)
                .ToArray(),
            ComponentCount: CountComponents());
    }

    /// <summary>
    /// Returns the element's existing alias, or mints the next number for that prefix, counted from
    /// aliases already starting with it.
    /// </summary>
    private string Alias(Guid id, string prefix)
    {
        if (_aliases.TryGetValue(id, out var existing))
        {
            return existing;
        }

        // With P1 and P2 already taken, counting gives 2, so the new alias is P3; numbering is per
        // prefix, not global.
        var alias = prefix + (_aliases.Count(pair => pair.Value.StartsWith(prefix, StringComparison.Ordinal)) + 1);
        _aliases.Add(id, alias);
        return alias;
    }

    private static bool IsContainer(ProcessModelNode node) => ContainerTypes.Contains(node.Type);

    private static bool IsData(ProcessModelNode node) => DataTypes.Contains(node.Type);

    /// <summary>
    /// A flow node is anything that is neither a container nor a data node, so events, tasks and
    /// gateways all count.
    /// </summary>
    private static bool IsFlowNode(ProcessModelNode node) => !IsContainer(node) && !IsData(node);

    /// <summary>
    /// The participant a flow node belongs to: its nearest enclosing
    /// container up the parent chain.
    /// </summary>
    private Guid? ParticipantOf(ProcessModelNode node)
    {
        // The seen set stops the walk on a cyclic parent chain, and a parent id missing from the
        // snapshot ends it with null.
        var parentId = node.ParentId;
        var seen = new HashSet<Guid>();
        while (parentId is { } id && _nodes.TryGetValue(id, out var parent) && seen.Add(id))
        {
            if (IsContainer(parent))
            {
                return id;
            }

            parentId = parent.ParentId;
        }

        return null;
    }

    /// <summary>
    /// Each container becomes a participant; its parent alias is set only when its direct parent is
    /// itself a container.
    /// </summary>
    private IReadOnlyList<OutlineParticipant> BuildParticipants() => _snapshot.Nodes
        .Where(IsContainer)
        .Select(node => new OutlineParticipant(
            Alias(node.Id, "P"),
            node.Label ?? string.Empty,
            node.Markers.Contains("MultiplicityParticipants", StringComparer.Ordinal),
            node.ParentId is { } parentId && _nodes.TryGetValue(parentId, out var parent) && IsContainer(parent)
                ? Alias(parentId, "P")
                : null))
        .ToArray();

    /// <summary>
    /// Every data node becomes a D entry carrying its raw type, with a null label turned into an
    /// empty string.
    /// </summary>
    private IReadOnlyList<OutlineData> BuildData() => _snapshot.Nodes
        .Where(IsData)
        .Select(node => new OutlineData(Alias(node.Id, "D"), node.Label ?? string.Empty, node.Type))
        .ToArray();

    private IReadOnlyList<OutlineStep> BuildSteps()
    {
        // The allowed ids restrict sequence edges to connections between two flow nodes.
        var flowNodes = _snapshot.Nodes.Where(IsFlowNode).ToArray();
        var allowed = flowNodes.Select(node => node.Id).ToHashSet();

        var sequenceEdges = _snapshot.Connectors
            .Where(connector =>
                SequenceFlowTypes.Contains(connector.Type)
                && allowed.Contains(connector.SourceId)
                && allowed.Contains(connector.TargetId))
            .ToArray();
        // Outgoing edges per source keep connector order, which sets the branch order and the
        // breadth-first visiting order.
        var outgoing = sequenceEdges
            .GroupBy(connector => connector.SourceId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var hasIncoming = sequenceEdges.Select(connector => connector.TargetId).ToHashSet();

        // Walk order: breadth-first from every start node (explicit start
        // events first, then nodes without incoming flow), then pick up
        // anything unreachable, again breadth-first, in snapshot order.
        var order = flowNodes
            .Where(node => StartEventTypes.Contains(node.Type))
            .Select(node => node.Id)
            .Concat(flowNodes.Where(node => !hasIncoming.Contains(node.Id)).Select(node => node.Id))
            .Concat(flowNodes.Select(node => node.Id))
            .Distinct()
            .ToArray();
        // Each flow node enters the walk exactly once, because every id also appears in order. For
        // A→B→C plus an isolated D, order is A, D, B, C and the walk is A, B, C, D.
        var walk = new List<Guid>();
        var walked = new HashSet<Guid>();
        foreach (var start in order)
        {
            // Ids already reached from an earlier start are skipped, so a node belongs to the
            // first tree that reaches it.
            if (!walked.Add(start))
            {
                continue;
            }

            walk.Add(start);
            var frontier = new Queue<Guid>();
            frontier.Enqueue(start);
            while (frontier.TryDequeue(out var current))
            {
                if (!outgoing.TryGetValue(current, out var edges))
                {
                    continue;
                }

                foreach (var edge in edges)
                {
                    if (walked.Add(edge.TargetId))
                    {
                        walk.Add(edge.TargetId);
                        frontier.Enqueue(edge.TargetId);
                    }
                }
            }
        }

        // Reads come from data-to-step connectors, and writes come from step-to-data connectors.
        var reads = DataLinks(fromData: true);
        var writes = DataLinks(fromData: false);

        // Order is the 1-based walk position. A branch target can receive its S alias while an
        // earlier step is being built, before its own step is reached.
        return walk
            .Select((id, index) =>
            {
                // Every walked id comes from flowNodes, so this lookup always succeeds.
                var node = _nodes[id];
                return new OutlineStep(
                    Alias(id, "S"),
                    node.Label ?? string.Empty,
                    node.Type,
                    Order: index + 1,
                    ParticipantAlias: ParticipantOf(node) is { } participant ? Alias(participant, "P") : null,
                    node.Markers,
                    outgoing.TryGetValue(id, out var edges)
                        ? edges.Select(edge => new OutlineBranch(
                            Alias(edge.TargetId, "S"),
                            string.IsNullOrWhiteSpace(edge.Label) ? null : edge.Label,
                            string.Equals(edge.Type, "DefaultSequenceFlow", StringComparison.Ordinal))).ToArray()
                        : Array.Empty<OutlineBranch>(),
                    reads.TryGetValue(id, out var read) ? read : Array.Empty<string>(),
                    writes.TryGetValue(id, out var written) ? written : Array.Empty<string>());
            })
            .ToArray();
    }

    /// <summary>
    /// Maps each flow node to the distinct D aliases linked to it in one direction. Links whose
    /// data end is not a data node, or whose step end is not a flow node, are dropped.
    /// </summary>
    private Dictionary<Guid, string[]> DataLinks(bool fromData) => _snapshot.Connectors
        .Where(connector => DataFlowTypes.Contains(connector.Type))
        .Select(connector => fromData
            ? (Step: connector.TargetId, Data: connector.SourceId)
            : (Step: connector.SourceId, Data: connector.TargetId))
        .Where(link => _nodes.TryGetValue(link.Data, out var data) && IsData(data)
            && _nodes.TryGetValue(link.Step, out var step) && IsFlowNode(step))
        .GroupBy(link => link.Step)
        .ToDictionary(group => group.Key, group => group
            .Select(link => Alias(link.Data, "D"))
            .Distinct()
            .ToArray());

    /// <summary>
    /// Builds messages from message-flow connectors whose endpoints both exist, pairing each
    /// endpoint alias with its participant.
    /// </summary>
    private IReadOnlyList<OutlineMessage> BuildMessages(IReadOnlyList<OutlineStep> steps)
    {
        // Step aliases are unique, so this maps each step to the participant found by
        // ParticipantOf, which may be null.
        var participantByStep = steps.ToDictionary(step => step.Alias, step => step.ParticipantAlias, StringComparer.Ordinal);

        // Flow-node endpoints are named by their step alias; any other endpoint is looked up under
        // the participant prefix.
        string EndpointAlias(Guid id) => IsFlowNode(_nodes[id]) ? Alias(id, "S") : Alias(id, "P");

        // For a non-flow endpoint, the endpoint alias itself stands as the participant, as when a
        // message targets a whole pool.
        string? EndpointParticipant(Guid id, string alias) => IsFlowNode(_nodes[id])
            ? participantByStep.GetValueOrDefault(alias)
            : alias;

        return _snapshot.Connectors
            .Where(connector =>
                MessageFlowTypes.Contains(connector.Type)
                && _nodes.ContainsKey(connector.SourceId)
                && _nodes.ContainsKey(connector.TargetId))
            .Select(connector =>
            {
                // The connector label wins; otherwise the source node's label is used, then an
                // empty string.
                var sourceAlias = EndpointAlias(connector.SourceId);
                var targetAlias = EndpointAlias(connector.TargetId);
                return new OutlineMessage(
                    connector.Label ?? _nodes[connector.SourceId].Label ?? string.Empty,
                    EndpointParticipant(connector.SourceId, sourceAlias),
                    EndpointParticipant(connector.TargetId, targetAlias),
                    sourceAlias,
                    targetAlias);
            })
            .ToArray();
    }

    /// <summary>
    /// Connected components over flow nodes, joined by any connector between
    /// two flow nodes and by boundary events attached to their host. More
    /// than one component means the process holds parts not wired together.
    /// </summary>
    private int CountComponents()
    {
        // Only flow nodes are vertices, so a process with no flow nodes counts zero components.
        var flowNodes = _snapshot.Nodes.Where(IsFlowNode).Select(node => node.Id).ToHashSet();
        var adjacency = flowNodes.ToDictionary(id => id, _ => new HashSet<Guid>());

        // Adds an undirected edge, but only when both ends are flow nodes.
        void Link(Guid a, Guid b)
        {
            if (adjacency.TryGetValue(a, out var fromA) && adjacency.TryGetValue(b, out var fromB))
            {
                fromA.Add(b);
                fromB.Add(a);
            }
        }

        // Every connector joins its endpoints; endpoints that are not flow
        // nodes are left out.
        foreach (var connector in _snapshot.Connectors)
        {
            // All connector types count here, message flows included, not just sequence flows.
            Link(connector.SourceId, connector.TargetId);
        }

        // Boundary events travel with their host.
        foreach (var node in _snapshot.Nodes.Where(node => node.IsBoundary && node.ParentId is { } parent && adjacency.ContainsKey(node.Id) && adjacency.ContainsKey(parent)))
        {
            // Boundary events are joined to their parent even when no connector touches them, so a
            // handler hanging off a task does not count as a separate part.
            adjacency[node.Id].Add(node.ParentId!.Value);
            adjacency[node.ParentId!.Value].Add(node.Id);
        }

        var visited = new HashSet<Guid>();
        var count = 0;
        // Each unvisited vertex starts a new breadth-first search; two unconnected tasks give a
        // count of 2.
        foreach (var start in adjacency.Keys)
        {
            if (!visited.Add(start))
            {
                continue;
            }

            count++;
            var frontier = new Queue<Guid>();
            frontier.Enqueue(start);
            while (frontier.TryDequeue(out var current))
            {
                foreach (var neighbour in adjacency[current])
                {
                    if (visited.Add(neighbour))
                    {
                        frontier.Enqueue(neighbour);
                    }
                }
            }
        }

        return count;
    }
}
