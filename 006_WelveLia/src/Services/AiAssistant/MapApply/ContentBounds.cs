namespace WelveLia.Services.AiAssistant.MapApply;

using WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Bounding box (in map coordinates) covering a set of elements.
/// </summary>
internal readonly record struct ContentBounds(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>Union of the given (X, Y, Width, Height) rectangles; <c>null</c> when the list is empty.</summary>
    public static ContentBounds? Of(IEnumerable<(double X, double Y, double Width, double Height)> rects)
    {
        ContentBounds? result = null;
        foreach (var (x, y, width, height) in rects)
        {
            // The first rectangle seeds the box and later ones only widen it. Example: (0, 0, 10,
            // 10) then (20, 5, 10, 10) give (0, 0, 30, 15).
            result = result is not { } current
                ? new ContentBounds(x, y, x + width, y + height)
                : new ContentBounds(
                    Math.Min(current.MinX, x),
                    Math.Min(current.MinY, y),
                    Math.Max(current.MaxX, x + width),
                    Math.Max(current.MaxY, y + height));
        }

        // Null rather than a zero-size box, so an empty set stays distinct from content at the
        // origin.
        return result;
    }

    /// <summary>Union of the top-level nodes and callouts (children are sized by their parents).</summary>
    public static ContentBounds? OfMap(MapAggregate map) => Of(
        map.Nodes.Where(node => node.GroupId is null).Select(node => (node.X, node.Y, node.Width, node.Height))
            .Concat(map.Callouts.Where(callout => callout.GroupId is null).Select(callout => (callout.X, callout.Y, callout.Width, callout.Height))));
}
