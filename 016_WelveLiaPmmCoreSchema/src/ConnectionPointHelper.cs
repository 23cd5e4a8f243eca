using WelveLia.Shared.Interfaces;
using WelveLia.Shared.Models;

namespace WelveLia.Shared.Helpers;

/// <summary>
/// Picks the connection point index of a node side for a point on its border. Each list runs
/// top, right, bottom, left, and on each side at 1/4, 1/2 and 3/4 of its length.
/// </summary>
public static class ConnectionPointHelper
{
    public static readonly int[] RedefiningSourceConnectorIndex = [19, 2, 18, 22, 4, 23, 15, 0, 14, 26, 6, 27];

    public static readonly int[] RedefiningTargetConnectorIndex = [17, 1, 16, 24, 5, 25, 21, 3, 20, 28, 7, 29];

    /// <summary>
    /// The point as fractions of the bounds, each clamped to [0..1].
    /// </summary>
    public static PointD GetAnchorFraction(IPointD point, IBounds bounds) =>
        new(Math.Clamp((point.X - bounds.X) / bounds.Width, 0, 1), Math.Clamp((point.Y - bounds.Y) / bounds.Height, 0, 1));

    /// <summary>
    /// Nearest source point; without a point, the right middle (4).
    /// </summary>
    public static int GetSourcePointIndex(IPointD? point, IBounds bounds) =>
        point == null ? 4 : Nearest(RedefiningSourceConnectorIndex, GetAnchorFraction(point, bounds));

    /// <summary>
    /// Nearest target point; without a point, the left middle (7).
    /// </summary>
    public static int GetTargetPointIndex(IPointD? point, IBounds bounds) =>
        point == null ? 7 : Nearest(RedefiningTargetConnectorIndex, GetAnchorFraction(point, bounds));

    private static int Nearest(int[] indexes, PointD f)
    {
        int best = indexes[0];
        double bestDist = double.MaxValue;
        for (int i = 0; i < indexes.Length; i++)
        {
            double along = (i % 3 + 1) / 4d;
            var p = (i / 3) switch { 0 => new PointD(along, 0), 1 => new PointD(1, along), 2 => new PointD(along, 1), _ => new PointD(0, along) };
            double dist = (p.X - f.X) * (p.X - f.X) + (p.Y - f.Y) * (p.Y - f.Y);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = indexes[i];
            }
        }
        return best;
    }
}
