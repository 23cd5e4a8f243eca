/*
 * Checks and assembles a BPMN process map in stages. ReadSource splits a description into numbered
 * paragraphs. ValidatePlan checks a plan that assigns those paragraphs to scenarios or to reasoned
 * exclusions. ValidateScenario checks each scenario's node-and-flow graph against its paragraphs
 * and against BPMN shape rules. Compile merges the plan and graphs into one ProcessMapDto. The
 * validators return error lists phrased as correction instructions instead of throwing, and
 * paragraph ids link every stage down to the properties of each generated step.
 */
using System.Text.Json;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.AI.Services.MapGeneration;

public static class BpmnGenerationModel
{
    /// <summary>
    /// Upper bound on plan scenarios enforced by ValidatePlan; a plan with 0 or 21 scenarios fails
    /// the first structural check.
    /// </summary>
    public const int MaxScenarios = 20;
    /// <summary>
    /// Stamped as the sole tag on every map that Compile produces.
    /// </summary>
    public const string VerifiedModelTag = "source-verified-bpmn-v1";

    // LLM runs can legitimately exceed five minutes even when every round-trip succeeds.
    public static readonly TimeSpan GenerationTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Node types a scenario graph may declare; Compile additionally emits subprocess, pool and
    /// lane steps, which graphs cannot declare themselves.
    /// </summary>
    private static readonly HashSet<string> NodeTypes = new(["start", "end", "task", "userTask", "serviceTask", "gateway_xor", "gateway_parallel"]);

    /// <summary>
    /// Ids follow position after blank and whitespace-only lines are dropped, so "a\n\n b" yields
    /// P0001 = "a" and P0002 = "b"; D4 is a minimum width, so paragraph 10000 becomes P10000.
    /// </summary>
    public static IReadOnlyList<BpmnSourceParagraph> ReadSource(string description) =>
        description.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((text, index) => new BpmnSourceParagraph($"P{index + 1:D4}", text)).ToArray();

    public static IReadOnlyList<string> ValidatePlan(BpmnDocumentPlan plan, IReadOnlyList<BpmnSourceParagraph> source)
    {
        var errors = new List<string>();
        // These structural checks return early so the remaining steps can dereference Name,
        // Scenarios and each exclusion without further null checks.
        if (string.IsNullOrWhiteSpace(plan.Name) || plan.Scenarios is not { Count: > 0 and <= MaxScenarios } ||
            plan.Exclusions is null || plan.Exclusions.Any(e => e is null))
            return ["Return a named plan with 1–20 scenarios and an exclusions array."];
        // Duplicate scenario ids are detected by comparing the ordinal distinct count with the
        // total count.
        if (plan.Scenarios.Any(s => s is null || string.IsNullOrWhiteSpace(s.Id) || string.IsNullOrWhiteSpace(s.Name) || s.SourceIds is not { Count: > 0 }) ||
            plan.Scenarios.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != plan.Scenarios.Count)
            return ["Each scenario needs a unique id, a name and nonempty sourceIds."];
        var sourceIds = source.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // A paragraph counts as covered if any scenario lists it as operative or context, or any
        // exclusion names it; appearing in several places is allowed.
        var assignedIds = plan.Scenarios.SelectMany(s => s.SourceIds.Concat(s.ContextSourceIds ?? [])).Concat(plan.Exclusions.Select(e => e.SourceId)).ToHashSet(StringComparer.Ordinal);
        // The missing paragraph's text is embedded in the message so it can be placed without a
        // lookup.
        foreach (var id in sourceIds.Except(assignedIds))
            errors.Add($"Source paragraph {id} is unaccounted for. Assign it to a scenario or explicitly justify exclusion." +
                $" Paragraph text: {source.First(p => p.Id == id).Text}");
        foreach (var id in assignedIds.Except(sourceIds)) errors.Add($"Unknown source paragraph {id}.");
        // Paragraphs with this prefix are treated as image descriptions and must be operative in
        // at least one scenario; being listed only as context or as an exclusion passes the
        // coverage check above but still fails here.
        foreach (var paragraph in source.Where(p => p.Text.StartsWith("Изображение ", StringComparison.Ordinal)))
            if (!plan.Scenarios.Any(s => s.SourceIds.Except(s.ContextSourceIds ?? []).Contains(paragraph.Id)))
                errors.Add($"Image paragraph {paragraph.Id} contains process evidence and must belong to operative sourceIds; preserve " +
                    $"its business rules rather than excluding it or marking it as heading context. Paragraph text: {paragraph.Text}");
        if (plan.Exclusions.Any(e => string.IsNullOrWhiteSpace(e.Reason))) errors.Add("Every exclusion needs a reason.");
        // Operative ids are sourceIds minus contextSourceIds, so a scenario whose sourceIds all
        // reappear in contextSourceIds fails.
        if (plan.Scenarios.Any(s => !s.SourceIds.Except(s.ContextSourceIds ?? []).Any()))
            errors.Add("Each scenario needs operative sourceIds beyond its heading/context ids.");
        // Composition errors are appended after all other errors so that one pass reports
        // everything.
        errors.AddRange(ValidateComposition(plan));
        return errors;
    }

    private static IReadOnlyList<string> ValidateComposition(BpmnDocumentPlan plan)
    {
        // Three shapes are accepted: single with exactly one scenario, sequence with two or more,
        // or alternatives with two or more that each carry a selectionCondition. For example, one
        // scenario marked sequence fails the next check because the count is below two.
        if (plan.Composition == "single" && plan.Scenarios.Count == 1) return [];
        if (plan.Scenarios.Count < 2 || plan.Composition is not ("sequence" or "alternatives"))
            return [$"Plan composition '{plan.Composition}' is incompatible with {plan.Scenarios.Count} scenarios." +
                " Explicitly return composition='single' only for one scenario, 'sequence' for ordered stages, or " +
                "'alternatives' for mutually exclusive complete scenarios with selectionCondition on each scenario."];
        if (plan.Composition == "alternatives" && plan.Scenarios.Any(s => string.IsNullOrWhiteSpace(s.SelectionCondition)))
            return ["Each alternative requires a source-supported selectionCondition. Stage names are not selection conditions."];
        return [];
    }

    public static IReadOnlyList<string> ValidateScenario(BpmnScenarioPlan plan, BpmnScenarioGraph graph)
    {
        var errors = new List<string>();
        // The 250-node cap and the null checks come first, because every later step assumes these
        // collections exist.
        if (graph.Nodes is not { Count: > 0 and <= 250 } || graph.Flows is null || graph.Assumptions is null)
            return ["Return 1–250 nodes and non-null flows and assumptions arrays."];
        if (graph.Nodes.Any(n => n is null || string.IsNullOrWhiteSpace(n.Id) || n.Type is null) ||
            graph.Nodes.Select(n => n.Id).Distinct(StringComparer.Ordinal).Count() != graph.Nodes.Count)
            return ["Node ids must be nonempty and unique within a scenario."];
        // ToDictionary would throw on duplicate ids, which the preceding check has already
        // excluded.
        var nodes = graph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        // Nodes may cite the scenario's operative and context paragraphs, but no others.
        var indexedSources = plan.SourceIds.Concat(plan.ContextSourceIds ?? []).ToHashSet(StringComparer.Ordinal);
        if (graph.Flows.Any(f => f is null || string.IsNullOrWhiteSpace(f.Id) || f.Source is null || f.Target is null) ||
            graph.Flows.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != graph.Flows.Count)
            return ["Flow ids must be nonempty and unique; endpoints must be supplied."];
        foreach (var node in graph.Nodes)
        {
            if (!NodeTypes.Contains(node.Type)) errors.Add($"Unsupported type {node.Type} on {node.Id}.");
            if (string.IsNullOrWhiteSpace(node.Name) && !node.Type.StartsWith("gateway_", StringComparison.Ordinal))
                errors.Add($"Missing name on {node.Id}.");
            // Only the three task types require a responsible; start, end and gateway nodes may
            // leave it empty.
            if (node.Type is "task" or "userTask" or "serviceTask" && string.IsNullOrWhiteSpace(node.Responsible))
                errors.Add($"Missing responsible system/role on {node.Id}; use only source-supported responsibilities.");
            if (node.SourceIds is null || node.SourceIds.Except(indexedSources).Any())
                errors.Add($"Invalid sourceIds on {node.Id}.");
        }
        // Every operative source paragraph of the scenario must be referenced by at least one node.
        foreach (var unaccounted in plan.SourceIds
                     .Except(plan.ContextSourceIds ?? [])
                     .Except(graph.Nodes.SelectMany(n => n.SourceIds ?? Array.Empty<string>())))
            errors.Add($"Source paragraph {unaccounted} has no representation. Preserve its actions/checks in relevant " +
                "nodes and descriptions. If it is a heading or contextual paragraph, reference it on the start or an " +
                "existing relevant node; never invent a business task to represent a heading.");
        // The degree dictionaries and the reachability search index by flow endpoints and would
        // throw KeyNotFoundException on a dangling endpoint, so validation stops here.
        if (graph.Flows.Any(f => !nodes.ContainsKey(f.Source) || !nodes.ContainsKey(f.Target)))
        { errors.Add("A flow references a missing node."); return errors; }
        var outgoing = nodes.Keys.ToDictionary(id => id, id => graph.Flows.Where(f => f.Source == id).ToArray(), StringComparer.Ordinal);
        var incoming = nodes.Keys.ToDictionary(id => id, id => graph.Flows.Where(f => f.Target == id).ToArray(), StringComparer.Ordinal);
        // Degree rules also run for nodes of unsupported type, so one bad node can yield several
        // errors. Non-gateway nodes with more than one outgoing flow are rejected, which forces
        // all branching through an explicit gateway.
        foreach (var node in graph.Nodes)
        {
            var inFlows = incoming[node.Id]; var outFlows = outgoing[node.Id];
            // A start needs no incoming flow and exactly one outgoing flow, and every other node
            // needs at least one incoming flow; the next check mirrors this for ends.
            if ((node.Type == "start" ? inFlows.Length != 0 || outFlows.Length != 1 : inFlows.Length == 0))
                errors.Add($"Invalid incoming/start degree on {node.Id}.");
            if ((node.Type == "end" ? outFlows.Length != 0 : outFlows.Length == 0))
                errors.Add($"Invalid outgoing/end degree on {node.Id}.");
            // Example: a gateway with 2 in and 2 out fails both allowed shapes, as does one with 1
            // in and 1 out, while 1 in/3 out passes as a split and 3 in/1 out passes as a join.
            if (node.Type.StartsWith("gateway_", StringComparison.Ordinal))
            {
                // A split has one input and many outputs; a join has many inputs and one output.
                // Any other shape is rejected.
                if ((inFlows.Length != 1 || outFlows.Length < 2) && (inFlows.Length < 2 || outFlows.Length != 1))
                {
                    errors.Add($"Gateway {node.Id} has {inFlows.Length} incoming flows [{string.Join(", ", inFlows.Select(f => f.Id))}]" +
                        $" and {outFlows.Length} outgoing flows [{string.Join(", ", outFlows.Select(f => f.Id))}]." +
                        " A split needs exactly one incoming flow; a join needs exactly one outgoing flow. Separate a mixed join/split " +
                        "into two gateways, or remove a one-in/one-out gateway. An AND join must never synchronize mutually exclusive outcomes.");
                }
                // Conditions are required only on XOR splits, and then on every outgoing flow; an
                // XOR join with a single output needs none.
                if (node.Type == "gateway_xor" && outFlows.Length > 1 && outFlows.Any(f => string.IsNullOrWhiteSpace(f.Condition)))
                    errors.Add($"XOR split {node.Id} needs mutually exclusive branch conditions.");
                if (node.Type == "gateway_parallel" && outFlows.Any(f => !string.IsNullOrWhiteSpace(f.Condition)))
                    errors.Add($"Parallel gateway {node.Id} cannot have conditional outgoing flows.");
            }
            else if (outFlows.Length > 1) errors.Add($"Use an explicit XOR/AND gateway after {node.Id}.");
        }
        var starts = graph.Nodes.Where(n => n.Type == "start").Select(n => n.Id).ToArray();
        var ends = graph.Nodes.Where(n => n.Type == "end").Select(n => n.Id).ToArray();
        // Scenarios with zero or several starts still reach the reachability checks; with no start
        // at all, every node is also reported unreachable.
        if (starts.Length != 1 || ends.Length == 0) errors.Add("Each scenario needs exactly one start and at least one end.");
        // A node passes only if it can be reached forward from the start and can also reach an
        // end, which the backward search from ends checks.
        var reachable = Reach(starts, id => outgoing[id].Select(f => f.Target));
        var closesToEnd = Reach(ends, id => incoming[id].Select(f => f.Source));
        foreach (var id in nodes.Keys.Except(reachable)) errors.Add($"Node {id} is unreachable from start.");
        foreach (var id in nodes.Keys.Except(closesToEnd)) errors.Add($"Node {id} has no path to an end.");
        return errors;
    }

    /// <summary>
    /// Breadth-first search that includes the seeds in its result. An id is enqueued only when
    /// first added, so each id is expanded once and cycles terminate.
    /// </summary>
    private static HashSet<string> Reach(IEnumerable<string> seeds, Func<string, IEnumerable<string>> next)
    {
        var result = new HashSet<string>(seeds, StringComparer.Ordinal); var queue = new Queue<string>(result);
        while (queue.TryDequeue(out var id)) foreach (var item in next(id)) if (result.Add(item)) queue.Enqueue(item);
        return result;
    }

    public static ProcessMapDto Compile(BpmnDocumentPlan plan, IReadOnlyDictionary<string, BpmnScenarioGraph> scenarios, string language)
    {
        // Composition is rechecked here, and any violation throws InvalidOperationException
        // because the wrapping below depends on it; the scenario graphs are not revalidated.
        var composition = ValidateComposition(plan);
        if (composition.Count > 0) throw new InvalidOperationException(string.Join(" ", composition));
        // Metadata holds the whole plan and all graphs as JSON, and Description is the ordinally
        // distinct set of all scenario assumptions, one per line.
        var map = new ProcessMapDto
        {
            Id = Guid.NewGuid().ToString(), Name = plan.Name, Notation = "BPMN", Language = language,
            RequireVerifiedLayout = true, Tags = [VerifiedModelTag],
            Metadata = JsonSerializer.Serialize(new { plan, scenarios }),
            Description = string.Join("\n", scenarios.Values.SelectMany(g => g.Assumptions).Distinct(StringComparer.Ordinal)),
        };
        // Each helper call appends to the map and returns a fresh GUID string, which later code
        // parses back into a Guid for parent ids.
        string Node(string type, string name, Guid? parent = null, string? description = null, string? responsible = null)
        { var id = Guid.NewGuid().ToString(); map.Steps.Add(new() { Id = id, Name = name, Type = type, GroupId = parent, Description = description, Responsible = responsible }); return id; }
        void Flow(string from, string to, string? condition = null) => map.Connections.Add(new() { Id = Guid.NewGuid().ToString(), FromStepId = from, ToStepId = to, Condition = condition, Type = "normal" });
        // A single scenario is not wrapped in a synthetic top-level start/end.
        string? xorStart = null, xorEnd = null, globalStart = null, globalEnd = null;
        // With two or more scenarios, a global start and end are created. Alternatives add an XOR
        // split and an unnamed XOR join between them, while a sequence chains its stages inside
        // the loop below.
        if (plan.Scenarios.Count > 1)
        {
            globalStart = Node("start", language == "ru" ? "Процесс начат" : "Process started");
            globalEnd = Node("end", language == "ru" ? "Процесс завершён" : "Process completed");
            if (plan.Composition == "alternatives")
            {
                xorStart = Node("gateway_xor", language == "ru" ? "Сценарий обработки?" : "Processing scenario?");
                xorEnd = Node("gateway_xor", "");
                Flow(globalStart, xorStart); Flow(xorEnd, globalEnd);
            }
        }
        foreach (var scenario in plan.Scenarios)
        {
            // A plan scenario without a graph under its id throws KeyNotFoundException.
            var graph = scenarios[scenario.Id];
            var subprocessId = plan.Scenarios.Count > 1
                ? Node("subprocess", scenario.Name, null, string.Join("\n", graph.Assumptions))
                : null;
            var parentId = subprocessId is not null ? Guid.Parse(subprocessId) : (Guid?)null;
            // For a sequence, globalStart serves as a cursor to the previous stage: stages A and B
            // yield start→A, then A→B, and after the loop B→end.
            if (subprocessId is not null)
            {
                if (xorStart is not null && xorEnd is not null)
                { Flow(xorStart, subprocessId, scenario.SelectionCondition); Flow(subprocessId, xorEnd); }
                else { Flow(globalStart!, subprocessId); globalStart = subprocessId; }
            }
            // With several scenarios the subprocess also serves as the lane container; a single
            // scenario gets its own top-level pool step instead.
            var pool = parentId ?? Guid.Parse(Node("pool", scenario.Name));
            // One lane is created per distinct nonblank responsible, compared ordinally, so
            // "Clerk" and "clerk" become separate lanes.
            var roles = graph.Nodes.Select(n => n.Responsible).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.Ordinal)
                .ToDictionary(r => r!, r => Guid.Parse(Node("lane", r!, pool)), StringComparer.Ordinal);
            var stepIdByNodeId = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var node in graph.Nodes)
            {
                // Nodes whose responsible is null or blank sit directly in the pool or subprocess.
                var owner = node.Responsible is not null && roles.TryGetValue(node.Responsible, out var lane) ? lane : pool;
                // Task steps show the description on a second line of their name, while other
                // types keep the bare name; every step also stores the description in its own
                // field.
                var name = node.Type is "task" or "userTask" or "serviceTask" && !string.IsNullOrWhiteSpace(node.Description)
                    ? node.Name + "\n" + node.Description : node.Name;
                var id = Node(node.Type, name, owner, node.Description, node.Responsible);
                // The Properties assignment that follows writes to map.Steps[^1], which depends on
                // Node having just appended this step.
                stepIdByNodeId.Add(node.Id, id);
                // Keep source traceability on the generated step.
                map.Steps[^1].Properties = new Dictionary<string, object?> { ["sourceIds"] = node.SourceIds.ToArray(), ["scenarioId"] = scenario.Id };
            }
            // Graph node ids are translated to step GUIDs; an endpoint missing from the graph's
            // nodes throws KeyNotFoundException, the case ValidateScenario reports as a dangling
            // flow.
            foreach (var flow in graph.Flows) Flow(stepIdByNodeId[flow.Source], stepIdByNodeId[flow.Target], flow.Condition);
        }
        // Closes the sequence chain from the last stage to the global end; single plans have no
        // wrapper flows, and alternatives are already closed through the XOR join.
        if (plan.Composition == "sequence") Flow(globalStart!, globalEnd!);
        return map;
    }
}
