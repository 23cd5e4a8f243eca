/*
 * Builds a directly-follows process graph from weighted step sequences. Build takes the variant
 * sequences, or a single fallback flow with weight 1, and replaces blank steps with one shared
 * label. It sums step support and transition weights by multiplicity, then drops transitions
 * lighter than a percentage of the heaviest one. Only steps touching a surviving edge become
 * nodes, except a lone step with no edges. AddTerminals then links synthetic start and end nodes
 * to first and last steps and to nodes lacking incoming or outgoing edges.
 */
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Export;

/// <summary>
///     Построение графа процесса из последовательностей: агрегация, порог связности и дополнительные вершины.
/// </summary>
public static class ProcessDfgBuilder
{
    /// <summary>
    /// Normalize maps every null or whitespace step to this label, so all such steps share one
    /// node.
    /// </summary>
    private const string BlankStepLabel = "Без названия";

    /// <summary>
    ///     Строит граф процесса (DFG) из последовательностей и границ, передаваемых снаружи — источник sequences не важен.
    /// </summary>
    public static ProcessGraph Build(IReadOnlyList<VariantSequenceDto> variants,
        IReadOnlyList<string> fallbackFlow,
        double edgeThresholdPercent,
        string startLabel,
        string endLabel)
    {
        var sequences = ResolveSequences(variants, fallbackFlow);
        // With no usable sequence the graph carries only its start and end labels, with no nodes
        // or edges.
        if (sequences.Count == 0) return new ProcessGraph(startLabel, endLabel);

        var nodeSupport = new Dictionary<string, int>();
        var edgeWeights = new Dictionary<(string From, string To), int>();

        foreach (var (sequence, multiplicity) in sequences)
        {
            for (var index = 0; index < sequence.Count; index++)
            {
                var node = sequence[index];
                // Support counts every occurrence, repeats included: a variant [A, A, B] with
                // total 3 gives A support 6 and B support 3.
                nodeSupport[node] = nodeSupport.GetValueOrDefault(node) + multiplicity;

                if (index == 0) continue;

                var previous = sequence[index - 1];
                // Consecutive repeats add no self-loop, so for [A, A, B] only A->B gets weight 3.
                if (previous == node) continue;

                var edge = (previous, node);
                edgeWeights[edge] = edgeWeights.GetValueOrDefault(edge) + multiplicity;
            }
        }

        // Edges are removed from edgeWeights in place; nodeSupport keeps the counts from before
        // the cut.
        ApplyThreshold(edgeWeights, edgeThresholdPercent);

        var connectedNodes = new HashSet<string>(edgeWeights.Keys.SelectMany(key => new[] { key.From, key.To }));
        // A single distinct step has no edges but is still kept. With several steps and every edge
        // cut, nothing survives and an empty graph is returned.
        if (edgeWeights.Count == 0 && nodeSupport.Count == 1)
            connectedNodes.Add(nodeSupport.Keys.Single());

        if (connectedNodes.Count == 0) return new ProcessGraph(startLabel, endLabel);

        var graph = new ProcessGraph(startLabel, endLabel);

        foreach (var node in connectedNodes) graph.Nodes.Add(CreateNode(node, nodeSupport.GetValueOrDefault(node)));

        foreach (var ((from, to), count) in edgeWeights) graph.Edges.Add(CreateEdge(from, to, count));

        // ✅ Добавляем стартовые и конечные узлы
        AddTerminals(graph, sequences, connectedNodes, edgeWeights, startLabel, endLabel);

        return graph;
    }

    private static List<(IReadOnlyList<string> Sequence, int Multiplicity)> ResolveSequences(
        IReadOnlyList<VariantSequenceDto> variants,
        IReadOnlyList<string> fallbackFlow)
    {
        // Variants take precedence; fallbackFlow is read only when the variant list is empty.
        var rawSequences = variants.Count > 0
            ? variants.Select(variant => ((IReadOnlyList<string>)variant.Sequence, variant.RepetitionTotal))
            : fallbackFlow.Count > 0
                ? new[] { ((IReadOnlyList<string>)fallbackFlow, 1) }.AsEnumerable()
                : Enumerable.Empty<(IReadOnlyList<string>, int)>();

        // Empty sequences are dropped here, which lets AddTerminals read sequence[0] and
        // sequence[^1] without a length check.
        return rawSequences
            .Select(item => ((IReadOnlyList<string>)item.Item1.Select(Normalize).ToList(), item.Item2))
            .Where(item => item.Item1.Count > 0)
            .ToList();
    }

    /// <summary>
    ///     Каждый шаг без названия сливается в общую вершину "Без названия".
    /// </summary>
    private static string Normalize(string step)
    {
        return string.IsNullOrWhiteSpace(step) ? BlankStepLabel : step;
    }

    private static void ApplyThreshold(Dictionary<(string, string), int> edgeWeights, double edgeThresholdPercent)
    {
        if (edgeThresholdPercent <= 0 || edgeWeights.Count == 0) return;

        var maxWeight = edgeWeights.Values.Max();
        // Example: a heaviest edge of 40 and a threshold of 25 give a cutoff of 10, so an edge of
        // weight 9 goes and one of 10 stays. A threshold of 0 or less keeps every edge.
        var cutoff = maxWeight * edgeThresholdPercent / 100d;

        // Keys are copied with ToList first because the dictionary cannot change while it is being
        // enumerated.
        foreach (var key in edgeWeights.Where(pair => pair.Value < cutoff).Select(pair => pair.Key).ToList())
            edgeWeights.Remove(key);
    }

    // ✅ Добавляем стартовые и конечные узлы, которые ведут в процесс всех последовательностей
    private static void AddTerminals(WelveLia.Domain.TaskRecorder.Entities.ProcessGraph.ProcessGraph graph,
        List<(IReadOnlyList<string> Sequence, int Multiplicity)> sequences,
        HashSet<string> connectedNodes,
        Dictionary<(string, string), int> edgeWeights,
        string startLabel,
        string endLabel)
    {
        // Находим вершины с входящими ребрами и вершины с исходящими
        var withIncoming = edgeWeights.Keys.Select(key => key.Item2).ToHashSet();
        var withOutgoing = edgeWeights.Keys.Select(key => key.Item1).ToHashSet();

        // Для последовательностей с повторениями: первый шаг — начало, последний шаг — конец
        var startNodes = new Dictionary<string, int>();
        var endNodes = new Dictionary<string, int>();

        foreach (var (sequence, multiplicity) in sequences)
        {
            // First and last steps count by multiplicity, but only if they survived the threshold.
            var firstNode = sequence[0];
            if (connectedNodes.Contains(firstNode))
                startNodes[firstNode] = startNodes.GetValueOrDefault(firstNode) + multiplicity;

            var lastNode = sequence[^1];
            if (connectedNodes.Contains(lastNode))
                endNodes[lastNode] = endNodes.GetValueOrDefault(lastNode) + multiplicity;
        }

        // Если в процессе есть узлы без входящих ребер, считаем их стартовыми
        foreach (var node in connectedNodes.Where(node => !withIncoming.Contains(node)))
            startNodes.TryAdd(node, 1);

        // Если в процессе есть узлы без исходящих ребер, считаем их конечными
        foreach (var node in connectedNodes.Where(node => !withOutgoing.Contains(node)))
            endNodes.TryAdd(node, 1);

        // Both maps are empty only when every kept node has both incoming and outgoing edges and
        // no sequence starts or ends on a kept node.
        if (startNodes.Count == 0 && endNodes.Count == 0) return;

        // Добавляем стартовую и конечную вершины
        graph.Nodes.Add(CreateNode(startLabel, startNodes.Values.Sum()));
        // Each terminal's count is the sum of its edge counts. Nodes added for lacking an edge
        // contribute 1 unless they were already counted as a sequence start or end.
        graph.Nodes.Add(CreateNode(endLabel, endNodes.Values.Sum()));

        // Добавляем ребра от стартовой вершины к стартовым узлам
        foreach (var (node, count) in startNodes) graph.Edges.Add(CreateEdge(startLabel, node, count));

        // Добавляем ребра от конечных вершин к конечной вершине
        foreach (var (node, count) in endNodes) graph.Edges.Add(CreateEdge(node, endLabel, count));
    }

    private static GraphNode CreateNode(string name, int count)
    {
        // The node id is the step name itself, which edges reference through Source and Target.
        // Durations and IsGrayFeatures each hold one fixed entry.
        return new GraphNode { Id = name, Name = name, Count = count, Durations = [0], IsGrayFeatures = [false] };
    }

    private static GraphEdge CreateEdge(string source, string target, int count)
    {
        // The edge id joins the source and target names with a hyphen.
        return new GraphEdge
            { Id = $"{source}-{target}", Source = source, Target = target, Count = count, Durations = [0], IsGrayFeatures = [false] };
    }
}
