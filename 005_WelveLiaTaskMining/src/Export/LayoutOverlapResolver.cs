/*
 * Moves boxes down so that each box in a column of boxes sharing exactly the same X starts at
 * least the gap below the box above it, and returns one Y for each input index.
 */
namespace WelveLia.TaskMining.Export;

public readonly record struct LayoutBox(
    double X,
    double Y,
    double Width,
    double Height);

public static class LayoutOverlapResolver
{
    public const double MinVerticalGap = 24;

    public static IReadOnlyList<double> ResolveVerticalOverlaps(
        IReadOnlyList<LayoutBox> boxes,
        double minVerticalGap = MinVerticalGap)
    {
        var resolvedY = new double[boxes.Count];
        for (var i = 0; i < boxes.Count; i++)
        {
            resolvedY[i] = boxes[i].Y;
        }

        foreach (var lane in Enumerable.Range(0, boxes.Count).GroupBy(index => boxes[index].X))
        {
            var orderedIndexes = lane.OrderBy(index => boxes[index].Y).ThenBy(index => index).ToList();
            var nextAvailableY = double.NegativeInfinity;

            foreach (var index in orderedIndexes)
            {
                var box = boxes[index];
                // The first box keeps its Y. With a box of height 50 at Y 0, a box at Y 40 moves
                // to 74.
                var nextY = Math.Max(box.Y, nextAvailableY);
                resolvedY[index] = nextY;
                nextAvailableY = nextY + box.Height + minVerticalGap;
            }
        }

        return resolvedY;
    }
}
