using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// Co-occurrence of operations across traces. <see cref="Days"/> reads ordered sequences of
/// <see cref="Step"/>s, each paired with an id naming its trace. <see cref="Edges"/> turns the
/// result into weighted pairs. Every co-occurrence counts a distinct trace rather than each
/// occasion.
/// </summary>
public static class NeighbourGraph
{
    /// <summary>
    /// For each operation, the distinct traces in which it occurs. For each pair of different
    /// operations, the distinct traces in which one follows the other within
    /// <paramref name="window"/> steps and no more than <paramref name="maxGap"/> after the
    /// earlier one ends. Pairs are keyed in ordinal order, so which of the two came first is not kept.
    /// </summary>
    public static NeighbourDays Days(IReadOnlyList<(string TraceId, IReadOnlyList<Step> Steps)> stepsByTrace, int window, double maxGap)
    {
        var days = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var codays = new Dictionary<(string First, string Second), HashSet<string>>();
        foreach (var (trace, items) in stepsByTrace)
        {
            for (var i = 0; i < items.Count; i++)
            {
                var current = items[i];
                // Recorded before the neighbour scan, so an operation with no neighbours still
                // gets a trace count. The set counts a repeat within one trace only once.
                SetOf(days, current.Operation).Add(trace);
                // This scans at most window steps ahead, and a window of zero or less pairs
                // nothing. For example, window 3 at step 5 looks at steps 6 to 8.
                var end = System.Math.Min(items.Count, i + 1 + System.Math.Max(window, 0));
                for (var j = i + 1; j < end; j++)
                {
                    var next = items[j];
                    // Starts are monotone, so a further step is only farther away
                    if (next.Start - current.End > maxGap)
                        break;
                    // An operation never pairs with itself, but its repeat does not end the scan,
                    // so later steps are still reached.
                    if (next.Operation != current.Operation)
                        SetOf(codays, OrderedPair(current.Operation, next.Operation)).Add(trace);
                }
            }
        }

        // The sets are handed out as read-only views, not as copies.
        return new NeighbourDays(
            days.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlySet<string>)pair.Value,
                StringComparer.Ordinal),
            codays.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlySet<string>)pair.Value));
    }

    /// <summary>
    /// The co-occurrence graph's edges, in ordinal order of the pairs: each kept pair's two
    /// operations and their similarity, the number of shared traces over the square root of the
    /// product of each operation's own trace count. A pair is kept when each operation occurs on
    /// at least <paramref name="minOperationDays"/> traces, the two occur together on at least
    /// <paramref name="minNeighbourDays"/>, and the logarithm of their lift (shared traces times
    /// <paramref name="dayCount"/> over the product of the two trace counts) is not below
    /// <paramref name="minLogLift"/>.
    /// </summary>
    public static IReadOnlyList<(string First, string Second, double Weight)> Edges(NeighbourDays days, int dayCount, int minOperationDays, int minNeighbourDays, double minLogLift)
    {
        var edges = new List<(string First, string Second, double Weight)>();
        // The ordinal sort fixes the edge order whatever the dictionary's order.
        foreach (var pair in days.Codays.Keys.OrderBy(pair => pair.First, StringComparer.Ordinal).ThenBy(pair => pair.Second, StringComparer.Ordinal))
        {
            var coDays = days.Codays[pair].Count;
            if (days.DaysOf.TryGetValue(pair.First, out var firstDays) && days.DaysOf.TryGetValue(pair.Second, out var secondDays))
            {
                var firstDayCount = firstDays.Count;
                var secondDayCount = secondDays.Count;
                // Example: 3 shared traces, dayCount 20 and counts 4 and 5 give a lift of 3 and a
                // log of about 1.10. The weight is 3 over the root of 20, about 0.67.
                if (firstDayCount >= minOperationDays && secondDayCount >= minOperationDays && coDays >= minNeighbourDays && !(Math.Log((double)coDays * dayCount / ((double)firstDayCount * secondDayCount)) < minLogLift))
                    edges.Add((pair.First, pair.Second, coDays / System.Math.Sqrt((double)firstDayCount * secondDayCount)));
            }
        }
        return edges;
    }

    /// <summary>
    /// Equal names never reach here, since Days skips same-operation pairs.
    /// </summary>
    private static (string First, string Second) OrderedPair(string first, string second)
        => string.CompareOrdinal(first, second) <= 0 ? (first, second) : (second, first);

    private static HashSet<string> SetOf<TKey>(Dictionary<TKey, HashSet<string>> setsByKey, TKey key)
    {
        if (!setsByKey.TryGetValue(key, out var set))
        {
            set = new HashSet<string>(StringComparer.Ordinal);
            setsByKey.Add(key, set);
        }

        return set;
    }
}
