/*
 * Counts how often each distinct string occurs and returns one entry per value, ordered by a
 * chosen sort mode. Aggregate first trims the inputs and drops null or blank ones, then tallies
 * the rest in an ordinal dictionary while recording the order each value first appears. It then
 * sorts the entries with a culture-aware, case-sensitive comparer. ParseSortMode turns a text
 * token into the mode that Aggregate expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelveLia.Export.TipTapToDocx;

public readonly record struct AllValuesEntry(string Value, int Count);

public static class AllValuesAggregator
{
    public static IReadOnlyList<AllValuesEntry> Aggregate(IEnumerable<string?> values, AllValuesSortMode sortMode, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(culture);

        // Keys are compared ordinally, so "a" and "A" are counted separately, even though sorting
        // later follows the culture's rules.
        Dictionary<string, int> countByValue = new(StringComparer.Ordinal);
        List<string> firstSeenOrder = new();

        foreach (string? raw in values)
        {
            if (raw is null)
            {
                continue;
            }

            // Trimming happens before counting, so " x" and "x " merge into one entry with Count
            // 2, and whitespace-only inputs are dropped.
            string value = raw.Trim();
            if (value.Length == 0)
            {
                continue;
            }

            if (countByValue.TryGetValue(value, out int currentCount))
            {
                countByValue[value] = currentCount + 1;
            }
            else
            {
                countByValue[value] = 1;
                firstSeenOrder.Add(value);
            }
        }

        if (firstSeenOrder.Count == 0)
        {
            return Array.Empty<AllValuesEntry>();
        }

        IEnumerable<AllValuesEntry> entries = firstSeenOrder.Select(value => new AllValuesEntry(value, countByValue[value]));
        StringComparer comparer = StringComparer.Create(culture, ignoreCase: false);

        // Both count modes break ties by value ascending. For example, counts a:2, b:2, c:1 under
        // CountDescending give a, b, c. Any mode not listed, including AlphaAscending, sorts by
        // value ascending.
        IOrderedEnumerable<AllValuesEntry> ordered = sortMode switch
        {
            AllValuesSortMode.AlphaDescending => entries.OrderByDescending(entry => entry.Value, comparer),
            AllValuesSortMode.CountAscending => entries.OrderBy(entry => entry.Count).ThenBy(entry => entry.Value, comparer),
            AllValuesSortMode.CountDescending => entries.OrderByDescending(entry => entry.Count).ThenBy(entry => entry.Value, comparer),
            _ => entries.OrderBy(entry => entry.Value, comparer)
        };

        return ordered.ToList();
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and null or unrecognized tokens fall back to
    /// AlphaAscending.
    /// </summary>
    public static AllValuesSortMode ParseSortMode(string? rawValue)
    {
        return rawValue switch
        {
            "alpha-desc" => AllValuesSortMode.AlphaDescending,
            "count-asc" => AllValuesSortMode.CountAscending,
            "count-desc" => AllValuesSortMode.CountDescending,
            _ => AllValuesSortMode.AlphaAscending
        };
    }
}
