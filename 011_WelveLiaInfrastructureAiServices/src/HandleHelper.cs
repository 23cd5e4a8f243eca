/*
 * Maps integer handle ids to connection points on the sides of a rectangular node and picks which
 * handles an edge between two nodes should use. One shared static table, AllHandles, defines every
 * handle by type, side and offset, and every lookup, coordinate calculation and selection rule
 * reads from it. FindOptimalHandles compares the two node centers, chooses a rule set from the
 * layout direction and the gateway flags, and may swap the source handle for an offset one. That
 * swap avoids a handle sitting on the same spot as a target handle already in use on the source
 * node. ParseHandleId and FormatHandleId convert between ids and their string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Helper class for managing node connection handles
/// </summary>
public static class HandleHelper
{
    /// <summary>
    /// These constants are the ids of the centered entries (RelativePosition null) in AllHandles;
    /// for example 4 is the Source handle centered on the Right side.
    /// </summary>
    public const int SourceRightHandle = 4;
    public const int SourceLeftHandle = 6;
    public const int SourceTopHandle = 2;
    public const int SourceBottomHandle = 0;
    public const int TargetRightHandle = 5;
    public const int TargetLeftHandle = 7;
    public const int TargetTopHandle = 1;
    public const int TargetBottomHandle = 3;

    public enum HandleType
    {
        Source,
        Target
    }

    public enum HandlePosition
    {
        Top,
        Bottom,
        Left,
        Right
    }

    /// <summary>
    /// Looks a handle up by both type and id, so an id of the other type does not match. Unknown
    /// pairs fall back to Right; for example (0, Target) yields Right, although source 0 is Bottom.
    /// </summary>
    public static HandlePosition GetHandlePosition(int handleId, HandleType type)
    {
        var match = AllHandles.FirstOrDefault(h => h.Type == type && h.Id == handleId);
        return match?.Position ?? HandlePosition.Right;
    }

    /// <summary>
    /// Returns null both for an unknown handle and for a centered handle, so a null result alone
    /// cannot tell the two apart.
    /// </summary>
    public static HandlePosition? GetHandleRelativePosition(int handleId, HandleType type)
    {
        var match = AllHandles.FirstOrDefault(h => h.Type == type && h.Id == handleId);
        return match?.RelativePosition;
    }

    /// <summary>
    /// Returns every handle of the same type on the same side as the preferred one. The preferred
    /// id comes first, then centered handles before offset ones; LINQ ordering is stable, so table
    /// order settles the rest. Example: (Source, 14) gives Bottom handles [14, 0, 15]. An id not in
    /// the table comes back alone as a one-element array.
    /// </summary>
    public static IReadOnlyList<int> GetHandleAlternatives(HandleType type, int preferredHandleId)
    {
        var preferredHandle = AllHandles.FirstOrDefault(h => h.Type == type && h.Id == preferredHandleId);

        if (preferredHandle == null)
        {
            return new[] { preferredHandleId };
        }

        var alternatives = AllHandles
            .Where(h => h.Type == type && h.Position == preferredHandle.Position)
            .OrderBy(h => h.Id == preferredHandleId ? 0 : 1)
            .ThenBy(h => h.RelativePosition.HasValue ? 1 : 0)
            .Select(h => h.Id)
            .ToList();

        if (!alternatives.Contains(preferredHandleId))
        {
            alternatives.Insert(0, preferredHandleId);
        }

        return alternatives;
    }

    /// <summary>
    /// A mutable coordinate pair. Y grows downward: Top is reached by subtracting from Y and Bottom
    /// lies at y + height.
    /// </summary>
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Holds 24 entries, 12 Source and 12 Target, with three per side: a centered one followed by
    /// two quarter-offset ones. Ids are unique across both types, so lookups by id alone are
    /// unambiguous. Many lookups use FirstOrDefault, so listing the centered entry first in each
    /// side group matters.
    /// </summary>
    private static readonly List<HandleItem> AllHandles = new()
    {
        // Source handles (outgoing connections)
        new HandleItem { Type = HandleType.Source, Id = 0, Position = HandlePosition.Bottom, RelativePosition = null },
        new HandleItem { Type = HandleType.Source, Id = 14, Position = HandlePosition.Bottom, RelativePosition = HandlePosition.Right },
        new HandleItem { Type = HandleType.Source, Id = 15, Position = HandlePosition.Bottom, RelativePosition = HandlePosition.Left },

        new HandleItem { Type = HandleType.Source, Id = 2, Position = HandlePosition.Top, RelativePosition = null },
        new HandleItem { Type = HandleType.Source, Id = 18, Position = HandlePosition.Top, RelativePosition = HandlePosition.Right },
        new HandleItem { Type = HandleType.Source, Id = 19, Position = HandlePosition.Top, RelativePosition = HandlePosition.Left },

        new HandleItem { Type = HandleType.Source, Id = 4, Position = HandlePosition.Right, RelativePosition = null },
        new HandleItem { Type = HandleType.Source, Id = 22, Position = HandlePosition.Right, RelativePosition = HandlePosition.Top },
        new HandleItem { Type = HandleType.Source, Id = 23, Position = HandlePosition.Right, RelativePosition = HandlePosition.Bottom },

        new HandleItem { Type = HandleType.Source, Id = 6, Position = HandlePosition.Left, RelativePosition = null },
        new HandleItem { Type = HandleType.Source, Id = 26, Position = HandlePosition.Left, RelativePosition = HandlePosition.Top },
        new HandleItem { Type = HandleType.Source, Id = 27, Position = HandlePosition.Left, RelativePosition = HandlePosition.Bottom },

        // Target handles (incoming connections)
        new HandleItem { Type = HandleType.Target, Id = 3, Position = HandlePosition.Bottom, RelativePosition = null },
        new HandleItem { Type = HandleType.Target, Id = 20, Position = HandlePosition.Bottom, RelativePosition = HandlePosition.Right },
        new HandleItem { Type = HandleType.Target, Id = 21, Position = HandlePosition.Bottom, RelativePosition = HandlePosition.Left },

        new HandleItem { Type = HandleType.Target, Id = 1, Position = HandlePosition.Top, RelativePosition = null },
        new HandleItem { Type = HandleType.Target, Id = 16, Position = HandlePosition.Top, RelativePosition = HandlePosition.Right },
        new HandleItem { Type = HandleType.Target, Id = 17, Position = HandlePosition.Top, RelativePosition = HandlePosition.Left },

        new HandleItem { Type = HandleType.Target, Id = 5, Position = HandlePosition.Right, RelativePosition = null },
        new HandleItem { Type = HandleType.Target, Id = 24, Position = HandlePosition.Right, RelativePosition = HandlePosition.Top },
        new HandleItem { Type = HandleType.Target, Id = 25, Position = HandlePosition.Right, RelativePosition = HandlePosition.Bottom },

        new HandleItem { Type = HandleType.Target, Id = 7, Position = HandlePosition.Left, RelativePosition = null },
        new HandleItem { Type = HandleType.Target, Id = 28, Position = HandlePosition.Left, RelativePosition = HandlePosition.Top },
        new HandleItem { Type = HandleType.Target, Id = 29, Position = HandlePosition.Left, RelativePosition = HandlePosition.Bottom },
    };

    /// <summary>
    /// Returns a new point moved outward from the origin on the given side, leaving origin
    /// untouched. Example: origin (10, 20), Top, 5 gives (10, 15). An undefined enum value yields
    /// an unmoved copy.
    /// </summary>
    public static Point OffsetPoint(Point origin, HandlePosition position, double distance)
    {
        return position switch
        {
            HandlePosition.Right => new Point { X = origin.X + distance, Y = origin.Y },
            HandlePosition.Left => new Point { X = origin.X - distance, Y = origin.Y },
            HandlePosition.Top => new Point { X = origin.X, Y = origin.Y - distance },
            HandlePosition.Bottom => new Point { X = origin.X, Y = origin.Y + distance },
            _ => new Point { X = origin.X, Y = origin.Y }
        };
    }

    /// <summary>
    /// One row of the handle table. Position is the node side, and RelativePosition is the quarter
    /// toward which the handle is shifted along that side; null means the midpoint.
    /// </summary>
    public class HandleItem
    {
        public HandleType Type { get; set; }
        public int Id { get; set; }
        public HandlePosition Position { get; set; }
        public HandlePosition? RelativePosition { get; set; }
    }

    /// <summary>
    /// Finds the handle of the opposite type at the same side and offset, in either direction. For
    /// example 14 (Source, Bottom, Right) maps to 20 (Target, Bottom, Right), and 20 maps back to
    /// 14. An unknown id returns -1.
    /// </summary>
    public static int GetReverseHandle(int handleId)
    {
        var initialHandle = AllHandles.FirstOrDefault(h => h.Id == handleId);
        if (initialHandle == null)
            return -1;

        var matching = AllHandles.FirstOrDefault(h =>
            h.Position == initialHandle.Position &&
            h.RelativePosition == initialHandle.RelativePosition &&
            h.Type != initialHandle.Type);

        return matching?.Id ?? -1;
    }

    /// <summary>
    /// Takes the node's top-left corner and size and returns the handle's point on the node's
    /// border. Example: x=100, y=50, width=200, height=80 with id 14 (Bottom, Right) gives Y = 130
    /// and X = 100 + 150 = 250. An unknown id returns (0, 0), which looks like a real point at the
    /// origin.
    /// </summary>
    public static Point GetConnectorPoint(double x, double y, double width, double height, int handleId)
    {
        var result = new Point { X = 0, Y = 0 };

        var handle = AllHandles.FirstOrDefault(h => h.Id == handleId);
        if (handle == null)
            return result;

        var handlePosition = handle.Position;

        switch (handlePosition)
        {
            case HandlePosition.Top:
                result.Y = y;
                // On horizontal sides the offset is a quarter of the width: Left gives 1/4, Right
                // gives 3/4, and any other value, including null, gives the middle.
                result.X = handle.RelativePosition switch
                {
                    HandlePosition.Left => x + width / 4,
                    HandlePosition.Right => x + (width / 4) * 3,
                    _ => x + width / 2
                };
                break;

            case HandlePosition.Bottom:
                result.Y = y + height;
                result.X = handle.RelativePosition switch
                {
                    HandlePosition.Left => x + width / 4,
                    HandlePosition.Right => x + (width / 4) * 3,
                    _ => x + width / 2
                };
                break;

            case HandlePosition.Left:
                result.X = x;
                // On vertical sides the offset is a quarter of the height: Top gives 1/4, Bottom
                // gives 3/4, and otherwise the middle.
                result.Y = handle.RelativePosition switch
                {
                    HandlePosition.Top => y + height / 4,
                    HandlePosition.Bottom => y + (height / 4) * 3,
                    _ => y + height / 2
                };
                break;

            case HandlePosition.Right:
                result.X = x + width;
                result.Y = handle.RelativePosition switch
                {
                    HandlePosition.Top => y + height / 4,
                    HandlePosition.Bottom => y + (height / 4) * 3,
                    _ => y + height / 2
                };
                break;
        }

        return result;
    }

    /// <summary>
    /// Measures Manhattan distance (|dx| + |dy|) from the given connector point to each handle
    /// point of the requested type on the node box. Because the comparison is strict, ties keep the
    /// earlier table entry. Returns null only when no table entry has that type.
    /// </summary>
    public static HandleItem? FindNearestHandle(double x, double y, double width, double height, double connectorX, double connectorY, HandleType handleType)
    {
        var handles = AllHandles.Where(h => h.Type == handleType).ToList();
        double minDistance = double.MaxValue;
        HandleItem? nearestHandle = null;

        foreach (var handle in handles)
        {
            var connectorPoint = GetConnectorPoint(x, y, width, height, handle.Id);
            var dx = Math.Abs(connectorX - connectorPoint.X);
            var dy = Math.Abs(connectorY - connectorPoint.Y);
            var distance = dx + dy;

            if (distance < minDistance)
            {
                minDistance = distance;
                nearestHandle = handle;
            }
        }

        return nearestHandle;
    }

    /// <summary>
    /// Vertical sends FindOptimalHandles into FindOptimalHandlesForVerticalLayout; Horizontal uses
    /// the gateway and default rules inside FindOptimalHandles.
    /// </summary>
    public enum LayoutDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Returns a (source, target) id pair. Branches are tried in order: vertical layout, then
    /// source gateway, then target gateway, then the default. When both gateway flags are set in
    /// horizontal mode, the source-gateway rules win. usedTargetHandlesOnSourceNode lists target
    /// handles already taken on the source node. It is only consulted to move the source handle off
    /// a spot whose reverse target handle is in that set.
    /// </summary>
    public static (int sourceHandle, int targetHandle) FindOptimalHandles(
        double sourceX,
        double sourceY,
        double sourceWidth,
        double sourceHeight,
        double targetX,
        double targetY,
        double targetWidth,
        double targetHeight,
        bool isSourceGateway = false,
        bool isTargetGateway = false,
        HashSet<int>? usedSourceHandles = null,
        HashSet<int>? usedTargetHandlesOnSourceNode = null,
        LayoutDirection layoutDirection = LayoutDirection.Horizontal)
    {
        // Null sets become empty ones, so the Contains calls below need no null checks.
        usedSourceHandles ??= new HashSet<int>();
        usedTargetHandlesOnSourceNode ??= new HashSet<int>();

        if (layoutDirection == LayoutDirection.Vertical)
        {
            var (sourceHandle, targetHandle) = FindOptimalHandlesForVerticalLayout(
                sourceX, sourceY, sourceWidth, sourceHeight,
                targetX, targetY, targetWidth, targetHeight,
                isSourceGateway, isTargetGateway, usedSourceHandles);

            // The vertical rules only look at used source handles, so the clash with target
            // handles on the source node is checked here afterwards.
            var reverseSourceHandle = GetReverseHandle(sourceHandle);
            if (reverseSourceHandle != -1 && usedTargetHandlesOnSourceNode.Contains(reverseSourceHandle))
            {
                sourceHandle = SuggestAlternativeSourceHandleForVertical(sourceHandle, usedSourceHandles);
            }

            return (sourceHandle, targetHandle);
        }

        // A source gateway exits vertically more readily than the other rules allow, then enters
        // the target on the opposite side of the dominant axis.
        if (isSourceGateway)
        {
            var sourceExitPoint = new Point
            {
                X = sourceX + sourceWidth / 2,
                Y = sourceY + sourceHeight / 2
            };
            var targetCenterForGateway = new Point
            {
                X = targetX + targetWidth / 2,
                Y = targetY + targetHeight / 2
            };

            var deltaX = targetCenterForGateway.X - sourceExitPoint.X;
            var deltaY = targetCenterForGateway.Y - sourceExitPoint.Y;

            HandlePosition gatewayExitDirection;
            // The vertical threshold is 25, or half the source height when that is larger.
            var minVerticalSpacing = Math.Max(sourceHeight * 0.5, 25);

            // Example with sourceHeight 40 (threshold 25): dx=100, dy=50 gives Bottom because 50 ≥
            // 25 and 50 ≥ 40. With dy=30, 30 < 40 fails the second test, and the dominant axis
            // gives Right.
            if (Math.Abs(deltaY) >= minVerticalSpacing && Math.Abs(deltaY) >= Math.Abs(deltaX) * 0.4)
            {
                gatewayExitDirection = deltaY > 0 ? HandlePosition.Bottom : HandlePosition.Top;
            }
            else if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                gatewayExitDirection = deltaX > 0 ? HandlePosition.Right : HandlePosition.Left;
            }
            else
            {
                gatewayExitDirection = deltaY > 0 ? HandlePosition.Bottom : HandlePosition.Top;
            }

            // Each side lists its centered source handle first, then its two offset ones.
            var gatewaySourcePrioritiesMap = new Dictionary<HandlePosition, int[]>
            {
                { HandlePosition.Right, new[] { 4, 22, 23 } },
                { HandlePosition.Bottom, new[] { 0, 14, 15 } },
                { HandlePosition.Left, new[] { 6, 26, 27 } },
                { HandlePosition.Top, new[] { 2, 18, 19 } }
            };

            var sourcePriorities = gatewaySourcePrioritiesMap.TryGetValue(gatewayExitDirection, out var priorities)
                ? priorities
                : new[] { 4 };

            int finalSourceHandle = sourcePriorities.FirstOrDefault(h => !usedSourceHandles.Contains(h));
            if (finalSourceHandle == 0 && usedSourceHandles.Contains(0))
            {
                finalSourceHandle = sourcePriorities.Skip(1).FirstOrDefault(h => !usedSourceHandles.Contains(h));
            }
            // Id 0 is both a real handle and FirstOrDefault's default, so a 0 result is treated as
            // "none free" and replaced by the first priority. When all three handles are used, the
            // centered one is reused.
            if (finalSourceHandle == 0 && sourcePriorities.Length > 0)
            {
                finalSourceHandle = sourcePriorities[0];
            }

            // The target side uses the plain dominant-axis rule, not the gateway threshold, so the
            // exit and entry sides can be on different axes. For example, dx=100 and dy=50 gives a
            // Bottom exit but a Left target entry.
            HandlePosition targetDirection;
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                targetDirection = deltaX > 0 ? HandlePosition.Left : HandlePosition.Right;
            }
            else
            {
                targetDirection = deltaY > 0 ? HandlePosition.Top : HandlePosition.Bottom;
            }

            var targetHandle = AllHandles.FirstOrDefault(h =>
                h.Type == HandleType.Target &&
                h.Position == targetDirection &&
                h.RelativePosition == null)?.Id ?? TargetTopHandle;

            return (finalSourceHandle, targetHandle);
        }

        if (isTargetGateway)
        {
            // A target gateway is always entered at 7, the centered Left target handle, whatever
            // the geometry. In this branch neither used set is consulted.
            int finalTargetHandle = 7;

            var sourceCenter = new Point
            {
                X = sourceX + sourceWidth / 2,
                Y = sourceY + sourceHeight / 2
            };
            var targetCenterForGateway = new Point
            {
                X = targetX + targetWidth / 2,
                Y = targetY + targetHeight / 2
            };

            var deltaX = targetCenterForGateway.X - sourceCenter.X;
            var deltaY = targetCenterForGateway.Y - sourceCenter.Y;

            HandlePosition sourceDirection;
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                sourceDirection = deltaX > 0 ? HandlePosition.Right : HandlePosition.Left;
            }
            else
            {
                sourceDirection = deltaY > 0 ? HandlePosition.Bottom : HandlePosition.Top;
            }

            var finalSourceHandle = AllHandles.FirstOrDefault(h =>
                h.Type == HandleType.Source &&
                h.Position == sourceDirection &&
                h.RelativePosition == null)?.Id ?? SourceRightHandle;

            return (finalSourceHandle, finalTargetHandle);
        }

        // Default rule: the dominant axis between centers picks the source side facing the target
        // and the target side facing back. Ties, including identical centers, go to the vertical
        // axis; with dy=0 that gives source Top and target Bottom. Example: dx=-30, dy=10 gives
        // source 6 (Left) and target 5 (Right).
        var sourceCenter2 = new Point
        {
            X = sourceX + sourceWidth / 2,
            Y = sourceY + sourceHeight / 2
        };
        var targetCenter2 = new Point
        {
            X = targetX + targetWidth / 2,
            Y = targetY + targetHeight / 2
        };

        var deltaX2 = targetCenter2.X - sourceCenter2.X;
        var deltaY2 = targetCenter2.Y - sourceCenter2.Y;

        HandlePosition sourceDirectionNormal;
        if (Math.Abs(deltaX2) > Math.Abs(deltaY2))
        {
            sourceDirectionNormal = deltaX2 > 0 ? HandlePosition.Right : HandlePosition.Left;
        }
        else
        {
            sourceDirectionNormal = deltaY2 > 0 ? HandlePosition.Bottom : HandlePosition.Top;
        }

        HandlePosition targetDirectionNormal;
        if (Math.Abs(deltaX2) > Math.Abs(deltaY2))
        {
            targetDirectionNormal = deltaX2 > 0 ? HandlePosition.Left : HandlePosition.Right;
        }
        else
        {
            targetDirectionNormal = deltaY2 > 0 ? HandlePosition.Top : HandlePosition.Bottom;
        }

        var sourceHandleNormal = AllHandles.FirstOrDefault(h =>
            h.Type == HandleType.Source &&
            h.Position == sourceDirectionNormal &&
            h.RelativePosition == null)?.Id ?? SourceBottomHandle;

        var targetHandleNormal = AllHandles.FirstOrDefault(h =>
            h.Type == HandleType.Target &&
            h.Position == targetDirectionNormal &&
            h.RelativePosition == null)?.Id ?? TargetTopHandle;

        // Also applies in horizontal layouts, and swaps a centered source handle for an offset one
        // when its reverse target handle is occupied on the source node.
        var sourceReverse = GetReverseHandle(sourceHandleNormal);
        if (sourceReverse != -1 && usedTargetHandlesOnSourceNode.Contains(sourceReverse))
        {
            sourceHandleNormal = SuggestAlternativeSourceHandleForVertical(sourceHandleNormal, usedSourceHandles);
        }

        return (sourceHandleNormal, targetHandleNormal);
    }

    /// <summary>
    /// Handles only the centered ids 0, 6, 4 and 2, moving each to a free offset handle on the same
    /// side. Bottom tries 14 then 15, Left tries only 27, Right only 23, and Top 18 then 19. Any
    /// other id, or a side with no free candidate, comes back unchanged. Example: current 0 with
    /// {14} used returns 15.
    /// </summary>
    private static int SuggestAlternativeSourceHandleForVertical(int current, HashSet<int> usedSourceHandles)
    {
        if (current == 0)
        {
            if (!usedSourceHandles.Contains(14)) return 14;
            if (!usedSourceHandles.Contains(15)) return 15;
            return current;
        }

        if (current == 6)
        {
            if (!usedSourceHandles.Contains(27)) return 27;
            return current;
        }

        if (current == 4)
        {
            if (!usedSourceHandles.Contains(23)) return 23;
            return current;
        }

        if (current == 2)
        {
            if (!usedSourceHandles.Contains(18)) return 18;
            if (!usedSourceHandles.Contains(19)) return 19;
            return current;
        }

        return current;
    }

    private static (int sourceHandle, int targetHandle) FindOptimalHandlesForVerticalLayout(
        double sourceX,
        double sourceY,
        double sourceWidth,
        double sourceHeight,
        double targetX,
        double targetY,
        double targetWidth,
        double targetHeight,
        bool isSourceGateway,
        bool isTargetGateway,
        HashSet<int> usedSourceHandles)
    {
        var sourceCenter = new
        {
            X = sourceX + sourceWidth / 2,
            Y = sourceY + sourceHeight / 2
        };
        var targetCenter = new
        {
            X = targetX + targetWidth / 2,
            Y = targetY + targetHeight / 2
        };

        var deltaX = targetCenter.X - sourceCenter.X;
        var deltaY = targetCenter.Y - sourceCenter.Y;
        // When |dx| equals |dy| both flags are false, and the later deltaY branches decide.
        var shouldUseVertical = Math.Abs(deltaY) > Math.Abs(deltaX);
        var shouldUseHorizontal = Math.Abs(deltaX) > Math.Abs(deltaY);

        int sourceHandle;
        if (isSourceGateway)
        {
            // A gateway whose target lies within 8 units horizontally exits from the bottom. It
            // takes 0, else 14, else 15 without checking whether 15 is used. Example: dx=5 with
            // {0, 14} used gives 15.
            if (Math.Abs(deltaX) <= 8)
            {
                sourceHandle = usedSourceHandles.Contains(0)
                    ? (usedSourceHandles.Contains(14) ? 15 : 14)
                    : 0;
            }
            else if (deltaX > 0)
            {
                sourceHandle = usedSourceHandles.Contains(4) ? 23 : 4;
            }
            else
            {
                sourceHandle = usedSourceHandles.Contains(6) ? 27 : 6;
            }
        }
        else if (shouldUseVertical && deltaY > 0)
        {
            // A downward target uses the bottom center, or 14 when 0 is taken; 14 is not checked
            // for use.
            sourceHandle = usedSourceHandles.Contains(0) ? 14 : 0;
        }
        else if (shouldUseHorizontal)
        {
            if (deltaX > 0)
            {
                sourceHandle = usedSourceHandles.Contains(4) ? 23 : 4;
            }
            else
            {
                sourceHandle = usedSourceHandles.Contains(6) ? 27 : 6;
            }
        }
        else if (deltaY < 0)
        {
            sourceHandle = usedSourceHandles.Contains(0)
                ? (deltaX > 0 ? 14 : 15)
                : 0;
        }
        else
        {
            // Reached only on a tie with deltaY ≥ 0, including equal centers, and gives the same
            // result as the upward case.
            sourceHandle = usedSourceHandles.Contains(0)
                ? (deltaX > 0 ? 14 : 15)
                : 0;
        }

        int targetHandle;
        if (isTargetGateway)
        {
            // Gateway targets are always entered at 1, the centered Top target handle; no target
            // choice here consults a used set.
            targetHandle = 1;
        }
        else if (shouldUseVertical && deltaY > 0)
        {
            targetHandle = 1;
        }
        else if (shouldUseHorizontal)
        {
            // A target to the right is entered on its Left (7), one to the left on its Right (5).
            targetHandle = deltaX > 0 ? 7 : 5;
        }
        else if (deltaY < 0)
        {
            // Upward targets are entered at an offset Top handle: 16 (Top, Right) when dx > 0,
            // otherwise 17 (Top, Left).
            targetHandle = deltaX > 0 ? 16 : 17;
        }
        else
        {
            targetHandle = deltaX > 0 ? 16 : 17;
        }

        return (sourceHandle, targetHandle);
    }

    /// <summary>
    /// Parse handle ID from string (e.g., "source-1" -> 1)
    /// </summary>
    public static int ParseHandleId(string handleString)
    {
        // Null or empty input gives -1.
        if (string.IsNullOrEmpty(handleString))
            return -1;

        // Every occurrence of both prefixes is removed before parsing, so "target-20" gives 20,
        // and any text that does not parse as an integer gives -1.
        var cleaned = handleString.Replace("source-", "").Replace("target-", "");
        return int.TryParse(cleaned, out var id) ? id : -1;
    }

    /// <summary>
    /// Format handle ID as string (e.g., 1 -> "1")
    /// </summary>
    public static string FormatHandleId(int handleId, HandleType type)
    {
        // The type argument is ignored, so source and target ids format identically, and the
        // result parses back through ParseHandleId.
        return handleId.ToString();
    }
}
