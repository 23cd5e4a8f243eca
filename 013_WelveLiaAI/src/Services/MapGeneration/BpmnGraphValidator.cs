/*
 * Decides whether a generated process map is ready, needs a clarification question, or must be
 * rejected with an error code. The checks run in a fixed order, so the first rule that fails
 * decides the outcome. Validate ignores pool steps when checking the flow. It may first complete a
 * single-task linear process in place through CompleteLinearProcess, then checks ids, edges, pool
 * assignments, decision branches and reachability. That completion mutates the graph and the
 * assignment list of the passed result, so callers see the added steps.
 */
namespace WelveLia.AI.Services.MapGeneration;

/// <summary>
/// An empty decision means ready. Question asks the user for more input, while ErrorCode marks a
/// failure.
/// </summary>
public sealed record BpmnGraphDecision(string? Question = null, string? ErrorCode = null)
{
    public bool IsReady => Question is null && ErrorCode is null;
}

public static class BpmnGraphValidator
{
    public static BpmnGraphDecision Validate(WelveLia.AI.Models.ProcessMapCreationResult result)
    {
        // A question already supplied in the result takes priority over every structural check.
        if (!string.IsNullOrWhiteSpace(result.ClarificationQuestion)) return new(result.ClarificationQuestion);
        var graph = result.AbstractGraph;
        if (graph is null || graph.Steps.Count == 0) return new(ErrorCode: "invalid_structured_output");
        // Graphs carrying this tag skip the structural checks below. They pass only when the
        // result succeeded and its validation is explicitly valid.
        if (graph.Tags.Contains("source-verified-bpmn-v1"))
            return result.IsSuccess && result.ValidationResult?.IsValid == true ? new() : new(ErrorCode: "graph_validation_failed");
        var steps = graph.Steps.Where(static step => !Is(step, "pool")).ToList();
        // Pool steps are containers, not flow nodes, so ids must be present and unique among the
        // remaining steps only.
        if (steps.Count == 0 || steps.Any(static step => string.IsNullOrWhiteSpace(step.Id)) || steps.Select(static step => step.Id).Distinct(StringComparer.Ordinal).Count() != steps.Count)
            return new(ErrorCode: "invalid_graph");
        var tasks = steps.Where(static step => Is(step, "task")).ToList();
        // Linear means exactly one task, with only start and end steps besides it, for example
        // start → task → end.
        var isLinear = tasks.Count == 1 && steps.All(static step => Is(step, "task") || Is(step, "start") || Is(step, "end"));
        if (isLinear && (result.Participants.Count == 0 || tasks[0].GroupId is not null))
            CompleteLinearProcess(graph, tasks[0], result.PoolAssignments);
        // Recomputed because the completion step may have added start and end steps.
        steps = graph.Steps.Where(static step => !Is(step, "pool")).ToList();
        var ids = steps.Select(step => step.Id).ToHashSet(StringComparer.Ordinal);
        // Every connection must join two existing non-pool steps, which also keeps the
        // reachability sets below limited to step ids.
        if (graph.Connections.Any(edge => !ids.Contains(edge.FromStepId) || !ids.Contains(edge.ToStepId))) return new(ErrorCode: "invalid_graph");
        // Counts distinct pools per step id. A step listed under pools P1 and P2 counts 2 and
        // triggers the question below, while listing it twice under P1 still counts 1.
        var assignedPoolIds = result.PoolAssignments.SelectMany(pool => pool.StepIds.Select(stepId => (stepId, pool.PoolId))).GroupBy(item => item.stepId, StringComparer.Ordinal).ToDictionary(group => group.Key, static group => group.Select(item => item.PoolId).Distinct().Count(), StringComparer.Ordinal);
        if (steps.Where(static step => Is(step, "task") || Is(step, "decision")).Any(step => assignedPoolIds.GetValueOrDefault(step.Id) > 1))
            return new(Question: "Одно действие назначено нескольким исполнителям. Уточните, кто его выполняет.");
        if (steps.Any(step => (Is(step, "task") || Is(step, "decision")) && step.GroupId is null))
            return new(Question: "Укажите исполнителя для каждого действия и решения процесса.");
        // Each decision needs at least two outgoing edges, and each of them needs a non-blank
        // condition.
        if (steps.Where(static step => Is(step, "decision")).Any(decision => graph.Connections.Count(edge => edge.FromStepId == decision.Id) < 2 || graph.Connections.Where(edge => edge.FromStepId == decision.Id).Any(edge => string.IsNullOrWhiteSpace(edge.Condition))))
            return new(Question: "Уточните условия ветвления и выполняются ли действия параллельно или по условию.");
        if (!steps.Any(static step => Is(step, "end"))) return new(Question: "Чем завершается процесс?");
        var starts = steps.Where(static step => Is(step, "start")).Select(static step => step.Id).ToArray();
        if (starts.Length == 0) return new(ErrorCode: "missing_start");
        // Breadth-first walk from all starts; the count equals steps.Count only when every step is
        // reachable from some start.
        var forward = new HashSet<string>(starts, StringComparer.Ordinal);
        var queue = new Queue<string>(starts);
        while (queue.TryDequeue(out var source))
            foreach (var target in graph.Connections.Where(edge => edge.FromStepId == source).Select(edge => edge.ToStepId))
                if (forward.Add(target)) queue.Enqueue(target);
        if (forward.Count != steps.Count) return new(ErrorCode: "disconnected_graph");
        var ends = steps.Where(static step => Is(step, "end")).Select(static step => step.Id).ToArray();
        // Mirror walk over reversed edges, so every step must also lead to some end.
        var backward = new HashSet<string>(ends, StringComparer.Ordinal);
        queue = new(ends);
        while (queue.TryDequeue(out var target))
            foreach (var source in graph.Connections.Where(edge => edge.ToStepId == target).Select(edge => edge.FromStepId))
                if (backward.Add(source)) queue.Enqueue(source);
        if (backward.Count != steps.Count) return new(ErrorCode: "disconnected_graph");
        // Linear graphs skip this check, and a missing validation result does not block other
        // graphs.
        if (!isLinear && result.ValidationResult is { IsValid: false }) return new(ErrorCode: "graph_validation_failed");
        return new();
    }

    private static void CompleteLinearProcess(WelveLia.Application.DTOs.AiWizard.ProcessMapDto graph, WelveLia.Application.DTOs.AiWizard.ProcessStepDto task, List<WelveLia.AI.Workflows.PoolAssignment> assignments)
    {
        if (task.GroupId is null)
        {
            // The same new id is written to the task, the assignment list and a new pool step,
            // keeping all three consistent.
            var poolId = Guid.NewGuid();
            task.GroupId = poolId;
            assignments.Add(new() { PoolId = poolId, PoolName = "Участник процесса", StepIds = [task.Id] });
            graph.Steps.Add(new() { Id = poolId.ToString(), Name = "Участник процесса", Type = "pool" });
        }
        if (!graph.Steps.Any(static step => Is(step, "start")))
        {
            // The added start connects straight to the task. An existing but unconnected start is
            // left for the reachability check to reject.
            graph.Steps.Add(new() { Id = "generated_start", Name = "Начало", Type = "start" });
            graph.Connections.Add(new() { Id = "generated_start_flow", FromStepId = "generated_start", ToStepId = task.Id });
        }
        if (!graph.Steps.Any(static step => Is(step, "end")))
        {
            graph.Steps.Add(new() { Id = "generated_end", Name = "Завершение", Type = "end" });
            graph.Connections.Add(new() { Id = "generated_end_flow", FromStepId = task.Id, ToStepId = "generated_end" });
        }
    }

    /// <summary>
    /// Comparison ignores case, and a null Type matches nothing.
    /// </summary>
    private static bool Is(WelveLia.Application.DTOs.AiWizard.ProcessStepDto step, string type) => string.Equals(step.Type, type, StringComparison.OrdinalIgnoreCase);
}
