using WelveLia.Shared.Enums;

namespace WelveLia.Export.TipTapToDocx.StepsTable;

/// <summary>
/// Resolves, for every process step of a BPMN diagram, the text of the "Предыдущий шаг" and "Следующий
/// шаг" columns, together with the conditions under which the step is executed.
/// </summary>
public sealed class StepLinkResolver
{
    /// <summary>
    /// Control-flow connection kinds used to walk relations between elements.
    /// </summary>
    private static readonly IReadOnlySet<ConnectionType> ControlFlowTypes = new HashSet<ConnectionType>
    {
        ConnectionType.Default,
        ConnectionType.Default, // sequence flow, as 011 maps it
        ConnectionType.MessageFlow
    };

    private static readonly IReadOnlyList<string> NoLabels = Array.Empty<string>();

    private readonly StepsTableStrings _strings;
    private readonly bool _ignoreEvents;
    private readonly Dictionary<Guid, NodeForExport> _nodesById;
    private readonly Dictionary<Guid, List<ConnectorForExport>> _outgoing;
    private readonly Dictionary<Guid, List<ConnectorForExport>> _incoming;
    private readonly Dictionary<Guid, List<NodeForExport>> _boundariesByParent;

    /// <param name="ignoreEvents">
    /// When <c>true</c> (the pure-task notation), Start/End/Intermediate events are not steps: they
    /// are skipped while walking so the "Предыдущий шаг" and "Следующий шаг" links bypass them.
    /// </param>
    public StepLinkResolver(IReadOnlyList<NodeForExport> nodes, IReadOnlyList<ConnectorForExport> links, StepsTableStrings strings, bool ignoreEvents = false)
    {
        _strings = strings;
        _ignoreEvents = ignoreEvents;
        // DistinctBy keeps the first node per Id, so duplicate ids do not make ToDictionary throw.
        _nodesById = nodes.DistinctBy(node => node.Id).ToDictionary(node => node.Id);

        // Links with no connection type or a non-control-flow type are not walked.
        var flows = links.Where(link => link.ConnectionType is { } type && ControlFlowTypes.Contains(type)).ToList();
        _outgoing = flows.GroupBy(link => link.SourceId).ToDictionary(group => group.Key, group => group.ToList());
        _incoming = flows.GroupBy(link => link.TargetId).ToDictionary(group => group.Key, group => group.ToList());
        // Every node with a ParentId is grouped here, and ResolveNext follows the outgoing flows
        // of all of them.
        _boundariesByParent = nodes.Where(node => node.ParentId is not null)
            .GroupBy(node => node.ParentId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
    }

    /// <summary>
    /// Computes the "Предыдущий шаг" and "Следующий шаг" texts for every step, keyed by step identifier.
    /// </summary>
    public IReadOnlyDictionary<Guid, StepLinks> ResolveAll(IReadOnlyList<ProcessStep> steps)
    {
        var previousByStep = new Dictionary<Guid, PreviousResult>();
        var nextByStep = new Dictionary<Guid, IReadOnlyList<NextHit>>();

        foreach (var step in steps)
        {
            previousByStep[step.Id] = ResolvePrevious(step.Id);
            nextByStep[step.Id] = ResolveNext(step.Id);
        }

        // Runs only after every step's predecessors are resolved, because claiming a fork depends
        // on the order of the steps.
        var conditionsByStep = BuildConditions(steps, previousByStep);

        var result = new Dictionary<Guid, StepLinks>();
        foreach (var step in steps)
        {
            var prev = previousByStep[step.Id];
            var nexts = nextByStep[step.Id];
            result[step.Id] = new StepLinks(prev.Previous, nexts.Select(hit => hit.Name).ToList(), conditionsByStep[step.Id], prev.Parallel);
        }

        return result;
    }

    /// <summary>
    /// Normalises the raw predecessor paths of each step into its "Условия выполнения" texts.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<string>> BuildConditions(
        IReadOnlyList<ProcessStep> steps,
        IReadOnlyDictionary<Guid, PreviousResult> previousByStep)
    {
        // Parallel forks already used: later paths through the same fork produce no labels.
        var forkedSteps = new HashSet<Guid>();
        var result = new Dictionary<Guid, IReadOnlyList<string>>();

        foreach (var step in steps)
        {
            var texts = new List<string>();
            var seenTexts = new HashSet<string>(StringComparer.Ordinal);

            foreach (var path in previousByStep[step.Id].Conditions)
            {
                var labels = path.Pieces;

                // forkedSteps is shared across all steps, so only the first step in the order of
                // steps whose path through a fork has labels keeps them. Later steps through the
                // same fork show only the parallel text. A path with no labels never claims the
                // fork.
                if (path.Parallel
                    && path.ForkId is { } forkId
                    && labels.Count > 0
                    && !forkedSteps.Add(forkId))
                {
                    labels = NoLabels;
                }

                var text = BuildCondition(labels, path.Parallel, path.Boundary);
                // An empty text is dropped, and identical texts within one step appear once.
                if (!string.IsNullOrEmpty(text) && seenTexts.Add(text))
                {
                    texts.Add(text);
                }
            }

            result[step.Id] = texts;
        }

        return result;
    }

    private PreviousResult ResolvePrevious(Guid stepId)
    {
        var result = new PreviousResult();

        foreach (var flow in Incoming(stepId))
        {
            // A fresh visited set per incoming flow lets each branch pass gateways that other
            // branches also pass.
            WalkPrevious(stepId, flow.SourceId, flow.Label, NoLabels, false, null, null, new HashSet<Guid>(), result);
        }

        return result;
    }

    /// <summary>
    /// Walks a control-flow path from the owner step backwards, recording the nearest step, boundary
    /// elements or events on each branch together with the conditions passed along the way.
    /// </summary>
    private void WalkPrevious(
        Guid ownerStepId,
        Guid nodeId,
        string? arrivalLabel,
        IReadOnlyList<string> labels,
        bool parallel,
        Guid? forkId,
        BoundaryInfo? boundary,
        HashSet<Guid> visitedGateways,
        PreviousResult result)
    {
        if (!_nodesById.TryGetValue(nodeId, out var node))
        {
            return;
        }

        if (StepElementTypes.IsStepNode(node.Type, _ignoreEvents))
        {
            // A loop can lead back to the owner step. It is kept out of its own predecessors, but
            // the loop's conditions are still recorded.
            if (nodeId != ownerStepId)
            {
                AddUnique(result.Previous, result.PreviousSeen, StepName(node));
            }

            RecordCondition(result, labels, parallel, forkId, boundary);
            return;
        }

        if (StepElementTypes.IsStartEvent(node.Type))
        {
            // In the pure-task notation a start event ends the branch with no name and no
            // condition.
            if (_ignoreEvents)
            {
                return;
            }

            var startLabel = node.Label ?? string.Empty;
            var startEvent = string.IsNullOrEmpty(startLabel)
                ? _strings.StartEvent
                : _strings.StartEvent + _strings.LabelSeparator + startLabel;

            AddUnique(result.Previous, result.PreviousSeen, startEvent);
            RecordCondition(result, labels, parallel, forkId, boundary);
            return;
        }

        if (StepElementTypes.IsGateway(node.Type))
        {
            // The visited set is per incoming flow of the owner step, so loops end and a gateway
            // reached twice on one walk contributes once.
            if (!visitedGateways.Add(nodeId))
            {
                return;
            }

            // A parallel gateway marks the path as parallel and remembers its fork;
            // any other gateway adds its condition to the path.
            var converging = StepElementTypes.ParallelGateways.Contains(node.Type);
            var nextParallel = parallel || converging;
            // Walking backwards, the nearest parallel gateway becomes the fork. A farther one does
            // not replace it.
            var nextFork = converging ? (forkId ?? nodeId) : forkId;
            // Farther gateways are prepended, so the labels read from the farthest gateway to the
            // nearest. For example, labels ["G1<sep>Yes"] reaching gateway "G2" by edge ">100"
            // become ["G2<sep>>100", "G1<sep>Yes"].
            var nextLabels = converging ? labels : PrependCondition(labels, node.Label, arrivalLabel);
            foreach (var flow in Incoming(nodeId))
            {
                WalkPrevious(ownerStepId, flow.SourceId, flow.Label, nextLabels, nextParallel, nextFork, boundary, visitedGateways, result);
            }

            return;
        }

        // The gateway visited set also guards skipped intermediate events against cycles.
        if (_ignoreEvents && StepElementTypes.IsIntermediateEvent(node.Type))
        {
            if (!visitedGateways.Add(nodeId))
            {
                return;
            }

            foreach (var flow in Incoming(nodeId))
            {
                WalkPrevious(ownerStepId, flow.SourceId, flow.Label, labels, parallel, forkId, boundary, visitedGateways, result);
            }

            return;
        }

        if (StepElementTypes.IsBoundaryEvent(node.Type))
        {
            // The predecessor is the parent step's raw label, with no intermediate-event prefix. A
            // boundary event with no known parent records nothing, and the walk never goes past a
            // boundary event.
            if (node.ParentId is { } parentId && _nodesById.TryGetValue(parentId, out var parent))
            {
                var info = new BoundaryInfo(node.Label ?? string.Empty, StepElementTypes.NonInterruptingBoundaryEvents.Contains(node.Type));
                AddUnique(result.Previous, result.PreviousSeen, parent.Label ?? string.Empty);
                RecordCondition(result, labels, parallel, forkId, info);
            }
        }
    }

    private static void RecordCondition(PreviousResult result, IReadOnlyList<string> labels, bool parallel, Guid? forkId, BoundaryInfo? boundary)
    {
        // Set even when the path is later found to be a duplicate, so StepLinks reports parallel
        // whenever any branch crossed a parallel gateway.
        if (parallel)
        {
            result.Parallel = true;
        }

        // A plain branch without conditions, parallelism or boundary event records nothing.
        if (labels.Count == 0 && !parallel && boundary is null)
        {
            return;
        }

        // Control characters separate the labels and the fields so that different paths cannot
        // build the same key. Identical paths reached through different branches are recorded once
        // per step.
        var key = string.Join('\u0001', labels) + '\u0002' + parallel + '\u0002' + forkId + '\u0002' + boundary?.Name + '\u0002' + boundary?.NonInterrupting;
        if (result.ConditionsSeen.Add(key))
        {
            result.Conditions.Add(new ConditionPath(labels, parallel, forkId, boundary));
        }
    }

    /// <summary>
    /// Turns a recorded path into the text shown in the steps table.
    /// </summary>
    private string BuildCondition(IReadOnlyList<string> labels, bool parallel, BoundaryInfo? boundary)
    {
        // A boundary path ignores any gateway labels. A non-interrupting event also appends the
        // parallel text.
        if (boundary is { } info)
        {
            var text = string.Format(System.Globalization.CultureInfo.CurrentCulture, _strings.BoundaryEventCondition, info.Name);
            return info.NonInterrupting ? text + " " + _strings.Parallel : text;
        }

        var parts = new List<string>(labels);
        if (parallel)
        {
            parts.Add(_strings.Parallel);
        }

        return string.Join(" ", parts);
    }

    private IReadOnlyList<NextHit> ResolveNext(Guid stepId)
    {
        var result = new List<NextHit>();
        var seen = new HashSet<Guid>();

        foreach (var flow in Outgoing(stepId))
        {
            // The visited set is fresh per flow, while seen is shared so each next step is listed
            // once.
            WalkNext(flow.TargetId, new HashSet<Guid>(), result, seen);
        }

        // Targets reached from the step's boundary elements count as next steps too.
        if (_boundariesByParent.TryGetValue(stepId, out var children))
        {
            foreach (var boundary in children)
            {
                foreach (var flow in Outgoing(boundary.Id))
                {
                    WalkNext(flow.TargetId, new HashSet<Guid>(), result, seen);
                }
            }
        }

        return result;
    }

    private void WalkNext(Guid nodeId, HashSet<Guid> visitedGateways, List<NextHit> result, HashSet<Guid> seen)
    {
        if (!_nodesById.TryGetValue(nodeId, out var node))
        {
            return;
        }

        if (StepElementTypes.IsStepNode(node.Type, _ignoreEvents))
        {
            if (seen.Add(node.Id))
            {
                result.Add(new NextHit(node.Id, StepName(node)));
            }

            return;
        }

        if (StepElementTypes.IsEndEvent(node.Type))
        {
            return;
        }

        // Any other element, such as a start event, ends the forward walk. Boundary and skipped
        // intermediate events are guarded by the same visited set as gateways.
        var traversable = StepElementTypes.IsGateway(node.Type)
            || StepElementTypes.IsBoundaryEvent(node.Type)
            || (_ignoreEvents && StepElementTypes.IsIntermediateEvent(node.Type));

        if (!traversable || !visitedGateways.Add(nodeId))
        {
            return;
        }

        foreach (var flow in Outgoing(nodeId))
        {
            WalkNext(flow.TargetId, visitedGateways, result, seen);
        }
    }

    /// <summary>
    /// Returns the labels with the passed gateway's condition prepended, so the whole path up to
    /// the owner step reads in order. The label is written as "&lt;gateway> / &lt;edge>" when both exist.
    /// </summary>
    private IReadOnlyList<string> PrependCondition(IReadOnlyList<string> labels, string? gatewayName, string? flowLabel)
    {
        var hasGateway = !string.IsNullOrEmpty(gatewayName);
        var hasFlow = !string.IsNullOrEmpty(flowLabel);
        if (!hasGateway && !hasFlow)
        {
            return labels;
        }

        var condition = hasGateway && hasFlow
            ? gatewayName + _strings.LabelSeparator + flowLabel
            : hasGateway ? gatewayName! : flowLabel!;

        // A new array is built, so label lists shared by other branches are never changed.
        return new[] { condition }.Concat(labels).ToArray();
    }

    private string StepName(NodeForExport node)
    {
        var name = node.Label ?? string.Empty;
        return StepElementTypes.IsIntermediateEvent(node.Type)
            ? _strings.IntermediateEventPrefix + name
            : name;
    }

    private static void AddUnique(List<string> result, HashSet<string> seen, string value)
    {
        if (seen.Add(value))
        {
            result.Add(value);
        }
    }

    private IEnumerable<ConnectorForExport> Outgoing(Guid nodeId) => _outgoing.GetValueOrDefault(nodeId, new List<ConnectorForExport>());
    private IEnumerable<ConnectorForExport> Incoming(Guid nodeId) => _incoming.GetValueOrDefault(nodeId, new List<ConnectorForExport>());

    /// <summary>
    /// A catching event bounding a step, with whether it is non-interrupting.
    /// </summary>
    private readonly record struct BoundaryInfo(string Name, bool NonInterrupting);

    /// <summary>
    /// A control path from the owner step towards its predecessors.
    /// </summary>
    /// <param name="Pieces">The gateway conditions passed along the path, the farthest first.</param>
    /// <param name="Parallel">Whether the path passes through a parallel gateway.</param>
    /// <param name="ForkId">The parallel fork this path passed through, if any.</param>
    /// <param name="Boundary">The boundary element the path is exited through, if any.</param>
    private sealed record ConditionPath(IReadOnlyList<string> Pieces, bool Parallel, Guid? ForkId, BoundaryInfo? Boundary);

    /// <summary>
    /// A step reached by walking forward from the owner step.
    /// </summary>
    private sealed record NextHit(Guid StepId, string Name);

    private sealed class PreviousResult
    {
        public List<string> Previous { get; } = new();
        public HashSet<string> PreviousSeen { get; } = new(StringComparer.Ordinal);
        public bool Parallel { get; set; }
        public List<ConditionPath> Conditions { get; } = new();
        public HashSet<string> ConditionsSeen { get; } = new(StringComparer.Ordinal);
    }
}
