/*
 * Turns a connector's stored right-angled waypoints into export waypoints that start and end at
 * connection points on its source and target nodes. Calculate finds each node's absolute position
 * through its parent chain, maps the point index to a spot on the node's edge, then rescales the
 * inner waypoints one segment at a time so the path spans the new endpoints. If only two waypoints
 * exist, or if the input path or the result fails the alignment check, it returns an empty list.
 * The only shared state is the static point-index table, which is only read after initialization.
 */
using WelveLia.BpmnTools.Schema;
using WelveLia.PmmCore.Schema;

namespace WelveLia.BpmnTools.Helpers;

internal static class WaypointsHelper
{
    /// <summary>
    /// Maps each supported connection point index to the node side the point sits on and, when set,
    /// the neighbouring side it leans toward; CalculateWaypointPosition turns that lean into a
    /// quarter offset along the side. GetConnectorPointsByNode throws for any index missing from
    /// this table.
    /// </summary>
    private static readonly Dictionary<int, (SourcePointPosition position, SourcePointPosition? relPosition)> _positionHandlers = new()
    {
        {
            ///north
            0, (SourcePointPosition.Bottom, null)
        },
        {
            //north-east
            14, (SourcePointPosition.Bottom, SourcePointPosition.Right)
        },
        {
            //north-west
            15, (SourcePointPosition.Bottom, SourcePointPosition.Left)
        },
        {
            ///South
            2, (SourcePointPosition.Top, null)
        },
        {
            //south-east
            18, (SourcePointPosition.Top, SourcePointPosition.Right)
        },
        {
            //south-west
            19, (SourcePointPosition.Top, SourcePointPosition.Left)
        },
        {
            ///East
            4, (SourcePointPosition.Right, null)
        },
        {
            //east-north
            22, (SourcePointPosition.Right, SourcePointPosition.Top)
        },
        {
            //east-south
            23, (SourcePointPosition.Right, SourcePointPosition.Bottom)
        },
        {
            ///West
            6, (SourcePointPosition.Left, null)
        },
        {
            //west-north
            26, (SourcePointPosition.Left, SourcePointPosition.Top)
        },
        {
            //west-south
            27, (SourcePointPosition.Left, SourcePointPosition.Bottom)
        },
        {
            ///North (New)
            3, (SourcePointPosition.Bottom, null)
        },
        {
            //north-east
            20, (SourcePointPosition.Bottom, SourcePointPosition.Right)
        },
        {
            //north-west
            21, (SourcePointPosition.Bottom, SourcePointPosition.Left)
        },
        {
            ///South (New)
            1, (SourcePointPosition.Top, null)
        },
        {
            //south-east
            16, (SourcePointPosition.Top, SourcePointPosition.Right)
        },
        {
            //south-west
            17, (SourcePointPosition.Top, SourcePointPosition.Left)
        },
        {
            ///East (New)
            5, (SourcePointPosition.Right, null)
        },
        {
            //east-north
            24, (SourcePointPosition.Right, SourcePointPosition.Top)
        },
        {
            //east-south
            25, (SourcePointPosition.Right, SourcePointPosition.Bottom)
        },
        {
            ///West (New)
            7, (SourcePointPosition.Left, null)
        },
        {
            //west-north
            28, (SourcePointPosition.Left, SourcePointPosition.Top)
        },
        {
            //west-south
            29, (SourcePointPosition.Left, SourcePointPosition.Bottom)
        }
    };

    /// <summary>
    /// Entry point. Parent offsets are resolved by searching nodes for each node's Id value, not by
    /// dictionary key. The result holds the source anchor with Index 0, the rescaled inner points
    /// numbered upward from 1, and the target anchor with Index originalWaypoints.Count - 1.
    /// </summary>
    public static List<ExportConnectorWaypoint> Calculate(int sourcePointIndex, ExportNode sourceNode, int targetPointIndex, ExportNode targetNode,
        IReadOnlyCollection<Waypoint> originalWaypoints, Dictionary<string, ExportNode> nodes)
    {
        if (originalWaypoints.Count < 2)
        {
            throw new ArgumentException("Initial waypoints must be at least 2");
        }

        // A two-point path produces no exported waypoints, so the caller gets an empty list rather
        // than the endpoints.
        if (originalWaypoints.Count == 2)
        {
            return new List<ExportConnectorWaypoint>();
        }

        // Each pair of neighbouring input points must share X or Y, so a single diagonal segment
        // drops the whole path.
        if (!IsValidWaypoints(originalWaypoints.Select(p => new WaypointToCheck(p.X, p.Y)).ToList()))
        {
            return new List<ExportConnectorWaypoint>();
        }

        (double X, double Y) sourcePos = CalculateNodeAbsolutePositions(sourceNode, nodes);
        (double sourceX, double sourceY) = GetConnectorPointsByNode(sourcePointIndex, sourceNode.Width, sourceNode.Height, sourcePos.X, sourcePos.Y);

        (double X, double Y) targetPos = CalculateNodeAbsolutePositions(targetNode, nodes);
        (double targetX, double targetY) = GetConnectorPointsByNode(targetPointIndex, targetNode.Width, targetNode.Height, targetPos.X, targetPos.Y);

        // These anchors replace the original first and last points; their coordinates come only
        // from the nodes' edges.
        var exportWaypointSource = new ExportConnectorWaypoint { Index = 0, X = sourceX, Y = sourceY };
        var exportWaypointTarget = new ExportConnectorWaypoint { Index = originalWaypoints.Count - 1, X = targetX, Y = targetY };

        List<ExportConnectorWaypoint> result = ConvertOriginalWaypoints(originalWaypoints, exportWaypointSource, exportWaypointTarget);

        // Applies the same alignment rule to the rescaled path; if any two neighbours differ in
        // both X and Y, nothing is exported.
        if (!IsValidWaypoints(result.Select(p => new WaypointToCheck(p.X, p.Y)).ToList()))
        {
            return new List<ExportConnectorWaypoint>();
        }

        return result;
    }

    /// <summary>
    /// Adds each ancestor's X and Y to the node's own, following ParentId until it is null.
    /// Example: a node at (10, 20) inside a parent at (100, 50) that has no parent gives (110, 70).
    /// </summary>
    private static (double X, double Y) CalculateNodeAbsolutePositions(ExportNode node, Dictionary<string, ExportNode> nodes)
    {
        double totalX = node.X;
        double totalY = node.Y;
        string? parentId = node.ParentId;

        while (parentId != null)
        {
            ExportNode? parent = nodes.Values.FirstOrDefault(p => p.Id == parentId);
            // If any ancestor is missing from nodes, the partial sum is dropped and the node's own
            // relative coordinates are returned.
            if (parent == null)
            {
                return (node.X, node.Y);
            }

            totalX += parent.X;
            totalY += parent.Y;
            parentId = parent.ParentId;
        }

        return (totalX, totalY);
    }

    /// <summary>
    /// Walks the original points in order, starting from the export source anchor; each segment
    /// keeps its direction while its length is scaled by the coefficient for its axis.
    /// </summary>
    private static List<ExportConnectorWaypoint> ConvertOriginalWaypoints(IReadOnlyCollection<Waypoint> originalWaypoints,
        ExportConnectorWaypoint exportSourceWaypoint, ExportConnectorWaypoint exportTargetWaypoint)
    {
        var originalWaypointSource = originalWaypoints.First();
        var originalWaypointTarget = originalWaypoints.Last();

        (double coefficientX, double coefficientY) = CalculateCoefficients(exportSourceWaypoint, exportTargetWaypoint, originalWaypointSource,
            originalWaypointTarget);

        int newWaypointIndex = 1; //0 already set by exportWaypointSource

        var prevOriginalWaypoint = originalWaypointSource;
        var prevExportWaypoint = exportSourceWaypoint;

        var exportWaypoints = new List<ExportConnectorWaypoint>();
        foreach (Waypoint originalWaypoint in originalWaypoints)
        {
            // A segment counts as horizontal when the previous original point has the same Y, and
            // otherwise as vertical; only that axis is rescaled, and the other coordinate is
            // copied from the previous export point.
            bool isHorizontalLine = prevOriginalWaypoint.Y == originalWaypoint.Y;

            // The first original point is matched with == and replaced by the source anchor; here
            // the previous point is the point itself, so the direction flag is not used.
            if (originalWaypoint == originalWaypointSource)
            {
                exportWaypoints.Add(exportSourceWaypoint);
                continue;
            }

            // At the last point, the previous export point is moved onto the target's Y for a
            // horizontal final segment or onto its X for a vertical one, so the final segment runs
            // straight into the target anchor.
            if (originalWaypoint == originalWaypointTarget)
            {
                if (isHorizontalLine)
                {
                    prevExportWaypoint.Y = exportTargetWaypoint.Y;
                }
                else
                {
                    prevExportWaypoint.X = exportTargetWaypoint.X;
                }

                exportWaypoints.Add(exportTargetWaypoint);
                break;
            }

            // Example: with coefficientX 2, a horizontal original step from X 100 to 160 puts this
            // point 30 to the right of the previous export point, with the same Y.
            var exportWaypoint = new ExportConnectorWaypoint
            {
                Index = newWaypointIndex,
                X = isHorizontalLine
                    ? ScaleWaypointByCoefficient(prevExportWaypoint.X, prevOriginalWaypoint.X, originalWaypoint.X, coefficientX)
                    : prevExportWaypoint.X,
                Y = isHorizontalLine
                    ? prevExportWaypoint.Y
                    : ScaleWaypointByCoefficient(prevExportWaypoint.Y, prevOriginalWaypoint.Y, originalWaypoint.Y, coefficientY)
            };

            // The previous-point references advance only for inner points, so the target step
            // adjusts the last inner point.
            prevExportWaypoint = exportWaypoint;
            prevOriginalWaypoint = originalWaypoint;

            exportWaypoints.Add(exportWaypoint);
            newWaypointIndex++;
        }

        return exportWaypoints;
    }

    /// <summary>
    /// Maps one original step onto the export scale: the previous export coordinate plus the
    /// original change divided by the coefficient.
    /// </summary>
    private static double ScaleWaypointByCoefficient(double prevExportCoordinate, double prevOriginalCoordinate, double originalCoordinate,
        double coefficient)
    {
        if (coefficient == 0)
        {
            throw new ArgumentException("Coefficient is 0");
        }

        return prevExportCoordinate + ((originalCoordinate - prevOriginalCoordinate) / coefficient);
    }

    /// <summary>
    /// Each coefficient is the absolute ratio of the original endpoint span to the export anchor
    /// span on one axis. Example: original X running from 0 to 200 with anchors at 50 and 150 gives
    /// |200 / -100| = 2; the width calculations subtract in opposite orders, which only flips the
    /// sign, and Math.Abs removes it.
    /// </summary>
    private static (double coefficientX, double coefficientY) CalculateCoefficients(ExportConnectorWaypoint exportWaypointSource,
        ExportConnectorWaypoint exportWaypointTarget, Waypoint originalWaypointSource, Waypoint originalWaypointTarget)
    {
        double originalSegmentWidth = originalWaypointTarget.X - originalWaypointSource.X;
        double exportSegmentWith = exportWaypointSource.X - exportWaypointTarget.X;

        double originalSegmentHeight = originalWaypointSource.Y - originalWaypointTarget.Y;
        double exportSegmentHeight = exportWaypointSource.Y - exportWaypointTarget.Y;

        // A zero span on either side gives a coefficient of 1, so offsets on that axis are copied
        // without scaling.
        double coefficientX = originalSegmentWidth == 0 || exportSegmentWith == 0 ? 1 : Math.Abs(originalSegmentWidth / exportSegmentWith);
        double coefficientY = originalSegmentHeight == 0 || exportSegmentHeight == 0 ? 1 : Math.Abs(originalSegmentHeight / exportSegmentHeight);

        return (coefficientX, coefficientY);
    }

    /// <summary>
    /// Adds the node's absolute position to the node-relative connection point.
    /// </summary>
    private static (double x, double y) GetConnectorPointsByNode(int point, double width, double height, double x, double y)
    {
        if (!_positionHandlers.ContainsKey(point))
        {
            throw new ArgumentException($"Point handler not exist for point index {point}");
        }

        (SourcePointPosition position, SourcePointPosition? relPosition) = _positionHandlers[point];

        (double x, double y) calculatedPoints = CalculateWaypointPosition(position, relPosition, height, width);

        return (x + calculatedPoints.x, y + calculatedPoints.y);
    }

    /// <summary>
    /// Top and Bottom fix Y at 0 or height and choose X along that edge; Left and Right fix X at 0
    /// or width and choose Y. A lean toward a side picks the quarter or three-quarter point, while
    /// no lean or a lean along the same axis picks the midpoint. Example: width 120 with Bottom and
    /// Right gives (90, height).
    /// </summary>
    private static (double x, double y) CalculateWaypointPosition(SourcePointPosition position, SourcePointPosition? relPosition, double height, double width)
    {
        double y, x;

        switch (position)
        {
            case SourcePointPosition.Top:
            case SourcePointPosition.Bottom:
                y = position == SourcePointPosition.Top ? 0 : height;
                x = relPosition switch
                {
                    SourcePointPosition.Left => width / 4,
                    SourcePointPosition.Right => width / 4 * 3,
                    _ => width / 2
                };
                break;
            case SourcePointPosition.Left:
            case SourcePointPosition.Right:
                x = position == SourcePointPosition.Left ? 0 : width;
                y = relPosition switch
                {
                    SourcePointPosition.Top => height / 4,
                    SourcePointPosition.Bottom => height / 4 * 3,
                    _ => height / 2
                };
                break;
            default: throw new InvalidOperationException($"Unknown SourcePointPosition: {position}");
        }

        return (x, y);
    }

    /// <summary>
    /// Returns false for an empty list and true for a single point; otherwise each point must share
    /// X or Y with the point before it. firstWaypoint is reassigned on each step and serves as the
    /// previous point.
    /// </summary>
    private static bool IsValidWaypoints(IReadOnlyCollection<WaypointToCheck> waypoints)
    {
        if (waypoints.Count() == 0)
        {
            return false;
        }
        
        var firstWaypoint = waypoints.First();

        foreach (var waypoint in waypoints)
        {
            // Record equality skips the first point and any point identical to the current
            // previous point.
            if (waypoint == firstWaypoint)
            {
                continue;
            }
            
            if (waypoint.X != firstWaypoint.X && waypoint.Y != firstWaypoint.Y)
            {
                return false;
            }
            
            firstWaypoint = waypoint;
        }

        return true;
    }

    /// <summary>
    /// Declared as a record, so == in IsValidWaypoints compares coordinates rather than references.
    /// </summary>
    private record WaypointToCheck(double X, double Y);
}
