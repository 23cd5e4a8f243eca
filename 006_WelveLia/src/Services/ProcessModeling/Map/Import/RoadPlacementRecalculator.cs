/*
 * Resizes and repositions the road children of each road node in an exported map so that they fill
 * their parent. Each road that has children takes its road-typed children, sorted by X then Y. It
 * scales them in proportion to their original sizes, stretches them across the other axis, and
 * places them end to end after a 30-unit inset.
 */
using System.Diagnostics;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public static class RoadPlacementRecalculator
{
    public static void Recalculate(ExportMap map)
    {
        // Flatten reaches nested nodes, so roads at any depth are handled, and both filters keep
        // every type outside the two road types away from the switches below.
        var roads = map.Nodes
            .Flatten(node => node.Children ?? [])
            .Where(node => node.Children?.Count > 0)
            .Where(node => node.Type is "verticalRoad" or "horizontalRoad");

        var (baseX, baseY) = (0D, 0D);

        foreach (var node in roads)
        {
            var children = node.Children?
                .Where(node => node.Type is "verticalRoad" or "horizontalRoad")
                .OrderBy(child => child.X).ThenBy(child => child.Y).ToList()
                ?? [];

            if (children.Count == 0)
                continue;

            // The totals use sizes from before any child changes, so each child's share stays
            // proportional to its original size.
            var (totalWidth, totalHeight) = (
                children.Sum(child => child.Width),
                children.Sum(child => child.Height));

            foreach (var child in children)
            {
                // The inset follows the parent's type: a verticalRoad parent shifts its children
                // 30 along Y, a horizontalRoad parent 30 along X.
                var offset = node.Type switch
                {
                    "verticalRoad"   => (X: 0, Y: 30),
                    "horizontalRoad" => (X: 30, Y: 0),
                    _ => throw new UnreachableException()
                };

                var available = (
                    W: node.Width - offset.X,
                    H: node.Height - offset.Y);

                var step = (
                    X: available.W / totalWidth,
                    Y: available.H / totalHeight);

                // For example, take a verticalRoad parent 300 wide and 230 high with verticalRoad
                // children 100 and 50 wide: available is (300, 200) and step.X is 2. The first
                // child becomes 200 by 200 at (0, 30), and the second becomes 100 wide at (200,
                // 30).
                child.Width = child.Type switch
                {
                    "verticalRoad"   => step.X * child.Width,
                    "horizontalRoad" => available.W,
                    _ => throw new UnreachableException()
                };

                child.Height = child.Type switch
                {
                    "horizontalRoad" => step.Y * child.Height,
                    "verticalRoad"   => available.H,
                    _ => throw new UnreachableException()
                };

                // The position carried in baseX and baseY is reset at each parent's first child,
                // so one parent's layout does not shift the next.
                var index = children.IndexOf(child);
                if (index == 0)
                    (baseX, baseY) = (0, 0);

                child.X = offset.X + baseX;
                child.Y = offset.Y + baseY;

                (baseX, baseY) = child.Type switch
                {
                    "verticalRoad"   => (baseX + child.Width, baseY),
                    "horizontalRoad" => (baseX, baseY + child.Height),
                    _ => throw new UnreachableException()
                };
            }
        }
    }
}
