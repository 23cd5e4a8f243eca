namespace WelveLia.Export.TipTapToDocx.StepsTable;

using System.Collections.Generic;

public sealed class StepCollector
{
    public const int MaxSteps = 500;

    /// <summary>
    /// A step joins a row when its vertical span overlaps the row's span by
    /// at least half of the shorter of the two heights.
    /// </summary>
    private const double RowOverlapRatio = 0.5;

    private StepsTableStrings _strings;

    public StepCollector(StepsTableStrings strings)
    {
        _strings = strings;
    }

    public StepCollectionResult Collect(
        IReadOnlyList<NodeForExport> nodes,
        int limit = MaxSteps,
        bool ignoreEvents = false)
    {
        var steps = nodes
            .Where(node => StepElementTypes.IsStepNode(node.Type, ignoreEvents))
            .Select(node => new ProcessStep(node, BuildName(node)))
            .ToList();

        // Order in reading flow: left to right in rows moving down the map.
        var datasetList = OrderByReadingFlow(steps);

        // Only more than limit counts as truncated: 500 steps with a limit of 500 give false.
        var truncated = datasetList.Count > limit;

        var result = truncated ? datasetList.Take(limit).ToList() : (IReadOnlyList<ProcessStep>)datasetList;

        return new StepCollectionResult(result, truncated);
    }

    private static List<ProcessStep> OrderByReadingFlow(List<ProcessStep> steps)
    {
        // Ties on position fall back to Id, so identical coordinates still give a repeatable
        // order.
        var ordered = steps
            .OrderBy(step => step.Node.Y)
            .ThenBy(step => step.Node.X)
            .ThenBy(step => step.Id)
            .ToList();

        var dataSet = new List<ProcessStep>(ordered.Count);

        // Greedy row clustering: a step joins the current row while its vertical
        // span overlaps the vertical span accumulated for that row.
        for (var i = 0; i < ordered.Count;)
        {
            var rowSteps = new List<ProcessStep> { ordered[i] };
            var rowTop = ordered[i].Node.Y;
            var rowBottom = ordered[i].Node.Y + ordered[i].Node.Height;
            i++;

            // The row span widens as steps join, so each later step is compared with the union of
            // the row so far.
            while (i < ordered.Count && OverlapsRow(ordered[i].Node, rowTop, rowBottom))
            {
                var node = ordered[i].Node;
                rowTop = Math.Min(rowTop, node.Y);
                rowBottom = Math.Max(rowBottom, node.Y + node.Height);
                rowSteps.Add(ordered[i]);
                i++;
            }

            // Within a row, order is purely left to right, whatever the vertical offsets.
            dataSet.AddRange(rowSteps.OrderBy(step => step.Node.X).ThenBy(step => step.Id));
        }

        return dataSet;
    }

    private static bool OverlapsRow(NodeForExport node, double rowTop, double rowBottom)
    {
        // Example: row 0..100 and node 40..80 give an overlap of 40 against a minimum height of
        // 40, and it joins. Node 80..180 overlaps by 20 against 100, so it starts a new row.
        var overlap = Math.Min(rowBottom, node.Y + node.Height) - Math.Max(rowTop, node.Y);
        var minHeight = Math.Min(rowBottom - rowTop, node.Height);

        // A zero-height node or row gives minHeight 0, so it never joins and starts its own row.
        return minHeight > 0 && overlap >= minHeight * RowOverlapRatio;
    }

    private string BuildName(NodeForExport node)
    {
        var label = node.Label ?? string.Empty;

        return StepElementTypes.IsIntermediateEvent(node.Type)
            ? _strings.IntermediateEventPrefix + label
            : label;
    }
}
