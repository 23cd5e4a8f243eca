/*
 * Turns variant step lists into a CompiledMap tree. Compile builds the superProcess root and gets
 * the surviving step lists from ResolveSequences. It then lays out each list as its own chain of
 * task nodes between one shared start event and one shared end event. ResolveSequences picks the
 * source list, fills blank names and drops empty lists, and ApplyThreshold then filters by
 * repetition count. Connectors link nodes only through the fresh Guid each node gets.
 */
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Shared.Constants;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Export;

/// <summary>
/// Компилирует последовательности вариантов в плоский CompiledMap:
/// каждый вариант превращается в цепочку SE_1 → SE_2 → … → SE_N,
/// где SE_k когда-либо встречался на позиции k в каком-либо варианте.
/// Агрегации нет — каждый вариант воспроизводится отдельной цепочкой.
/// </summary>
public static class DirectChainCompiler
{
    /// <summary>
    /// Normalize puts this in place of any null, empty or whitespace-only step name, so no task
    /// node gets blank text.
    /// </summary>
    private const string BlankStepLabel = "Без названия";

    public static CompiledMap Compile(
        string rootName,
        Guid? projectId,
        IReadOnlyList<VariantSequenceDto> variants,
        IReadOnlyList<string> fallbackFlow,
        double variantThresholdPercent,
        NotationElementIds notationElementIds,
        BpmnDiagramNodeTemplates templates,
        string startNodeLabel,
        string endNodeLabel)
    {
        var root = CreateRootNode(rootName, projectId, notationElementIds);
        var sequences = ResolveSequences(variants, fallbackFlow, variantThresholdPercent);
        // When no sequence survives, the root is returned with no children or connectors, not even
        // start and end events.
        if (sequences.Count == 0) return root;

        var startNode = CreateEventNode(
            startNodeLabel,
            elementType: "start_event_none",
            notationElementId: notationElementIds.StartElementId,
            template: templates.StartNodeTemplate);

        var endNode = CreateEventNode(
            endNodeLabel,
            elementType: "end_event_none",
            notationElementId: notationElementIds.EndElementId,
            template: templates.EndNodeTemplate);

        root.Children.Add(startNode);

        // Each sequence gets its own task nodes even when step names repeat; only the start and
        // end are shared. So two three-step variants give 6 tasks and 8 connectors.
        foreach (var sequence in sequences)
        {
            CompiledMapNode prev = startNode;
            foreach (var step in sequence)
            {
                var task = CreateTaskNode(step, notationElementIds, templates.TaskNodeTemplate);
                root.Children.Add(task);
                root.Connectors.Add(CreateConnector(prev, task));
                prev = task;
            }
            root.Connectors.Add(CreateConnector(prev, endNode));
        }

        // The end node is appended after every task, so Children is ordered start, tasks, end,
        // even though connectors to it were added earlier.
        root.Children.Add(endNode);

        return root;
    }

    private static List<IReadOnlyList<string>> ResolveSequences(
        IReadOnlyList<VariantSequenceDto> variants,
        IReadOnlyList<string> fallbackFlow,
        double variantThresholdPercent)
    {
        // Variants take priority. The fallback flow is used only when there are no variants, and
        // then as one sequence with count 1.
        var sequences = variants.Count > 0
            ? variants.Select(v => (Steps: v.Sequence, Count: v.RepetitionTotal))
            : fallbackFlow.Count > 0
                ? [((IReadOnlyList<string>)fallbackFlow, 1)]
                : [];

        // Normalization runs before the empty check. So a list of blank names is kept as
        // placeholder steps, while a list with no steps is dropped before the threshold sees it.
        return ApplyThreshold(
                sequences
                    .Select(item => (Steps: (IReadOnlyList<string>)item.Steps.Select(Normalize).ToList(), Count: item.Count))
                    .Where(item => item.Steps.Count > 0)
                    .ToList(),
                variantThresholdPercent)
            .Select(item => item.Steps)
            .ToList();
    }

    private static string Normalize(string step) =>
        string.IsNullOrWhiteSpace(step) ? BlankStepLabel : step;

    private static List<(IReadOnlyList<string> Steps, int Count)> ApplyThreshold(
        List<(IReadOnlyList<string> Steps, int Count)> sequences,
        double variantThresholdPercent)
    {
        // A threshold of zero or below turns filtering off.
        if (variantThresholdPercent <= 0 || sequences.Count == 0) return sequences;

        var maxCount = sequences.Max(item => item.Count);
        // The cutoff is taken from the most repeated sequence, not the total. With a maximum of
        // 200 and 5 percent the cutoff is 10: a count of 10 stays and 9 is dropped. Above 100
        // percent every sequence is removed.
        var cutoff = maxCount * variantThresholdPercent / 100.0;
        return sequences.Where(item => item.Count >= cutoff).ToList();
    }

    private static CompiledMap CreateRootNode(
        string rootName,
        Guid? projectId,
        NotationElementIds notationElementIds) => new()
    {
        Id = Guid.NewGuid(),
        Type = "superProcess",
        Text = rootName,
        ProjectId = projectId,
        NotationElementId = notationElementIds.SuperProcessElementId,
        Width = 60,
        Height = 40,
        Connectors = [],
        Children = [],
        PaperType = 0,
        PaperEnabled = false
    };

    private static CompiledMapNode CreateEventNode(
        string text,
        string elementType,
        int? notationElementId,
        NodeTemplate template)
    {
        // Size comes from DefaultShapeSettings for bpmn and this element type, not from the
        // template; only the template's Id is stored.
        var (width, height) = DefaultShapeSettings.GetSize("bpmn", elementType);
        return new CompiledMapNode
        {
            Id = Guid.NewGuid(),
            Text = text,
            Type = elementType,
            NotationElementId = notationElementId,
            Width = width,
            Height = height,
            NodeTemplateId = template.Id
        };
    }

    private static CompiledMapNode CreateTaskNode(
        string text,
        NotationElementIds notationElementIds,
        NodeTemplate taskNodeTemplate)
    {
        var (width, height) = DefaultShapeSettings.GetSize("bpmn", "task");
        return new CompiledMapNode
        {
            Id = Guid.NewGuid(),
            Type = "task",
            Text = text,
            Width = width,
            Height = height,
            NotationElementId = notationElementIds.TaskElementId,
            NodeTemplateId = taskNodeTemplate.Id
        };
    }

    private static CompiledMapConnector CreateConnector(CompiledMapNode from, CompiledMapNode to) => new()
    {
        Id = Guid.NewGuid(),
        BeginNodeId = from.Id,
        EndNodeId = to.Id,
        BeginNodePointIndex = 4,
        EndNodePointIndex = 7
    };
}
