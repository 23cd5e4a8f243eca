/*
 * Computes a percentile by linear interpolation between the two nearest ranks of an ascending
 * list. Of sorts arbitrary values first and then hands them to OfSorted.
 */
namespace WelveLia.Mining.Algorithms;

public static class Percentiles
{
    public static double OfSorted(IReadOnlyList<double> sortedAscending, double percentile)
    {
        // An empty list gives 0 rather than throwing.
        if (sortedAscending.Count == 0)
            return 0d;
        if (sortedAscending.Count == 1)
            return sortedAscending[0];

        // The percentile is a fraction of the index span. For 0.9 over five values, rank is 3.6,
        // so the result is 0.4 of element 3 plus 0.6 of element 4.
        var rank = percentile * (sortedAscending.Count - 1);
        var lowerIndex = (int)Math.Floor(rank);
        var upperIndex = (int)Math.Ceiling(rank);
        if (lowerIndex == upperIndex)
            return sortedAscending[lowerIndex];

        var fraction = rank - lowerIndex;
        return sortedAscending[lowerIndex] * (1 - fraction) + sortedAscending[upperIndex] * fraction;
    }

    public static double Of(IEnumerable<double> values, double percentile)
    {
        var sorted = values.OrderBy(value => value).ToList();
        return OfSorted(sorted, percentile);
    }
}
