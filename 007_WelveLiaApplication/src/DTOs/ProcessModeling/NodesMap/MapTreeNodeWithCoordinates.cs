/*
 * Positional record for a map tree node with a dotted number, child nodes and an X/Y position. Its
 * shared comparer sorts nodes by ascending Y, breaking ties by ascending X.
 */
using WelveLia.Shared.Interfaces;

namespace WelveLia.Application.DTOs.ProcessModeling.NodesMap;

public record MapTreeNodeWithCoordinates(Guid Id, string Title, List<MapTreeNodeWithCoordinates> Children, string Number, double X, double Y) : IDottedNumbers
{
    /// <summary>
    /// The comparer keeps no state, so one instance serves every sort.
    /// </summary>
    public static IComparer<MapTreeNodeWithCoordinates> ComparerByCoordinates { get; }
        = new MapTreeNodeWithCoordinatesComparerByCoordinates();
    sealed class MapTreeNodeWithCoordinatesComparerByCoordinates : IComparer<MapTreeNodeWithCoordinates>
    {
        public int Compare(MapTreeNodeWithCoordinates x, MapTreeNodeWithCoordinates y)
        {
            if (y == null)
                return 1;
            if (x == null)
                return -1;
            if (ReferenceEquals(x, y))
                return 0;
            // For example, nodes at (X 5, Y 2) and (X 1, Y 2) tie on Y, so X decides and the
            // result is positive. Nodes at (X 0, Y 3) and (X 9, Y 1) are ordered by Y alone.
            if (x.Y.CompareTo(y.Y) == 0)
                return x.X.CompareTo(y.X);

            return x.Y.CompareTo(y.Y);
        }
    }
}
