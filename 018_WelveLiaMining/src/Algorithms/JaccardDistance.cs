using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Jaccard distance between two sets: one minus the share of distinct members that the two
/// sets have in common.
/// </summary>
public static class JaccardDistance
{
    /// <summary>
    /// Computes <c>1 - |A ∩ B| / |A ∪ B|</c> over distinct set members. Two empty sets read
    /// as identical (distance <c>0</c>).
    /// </summary>
    public static double Calculate(IReadOnlySet<string> setA, IReadOnlySet<string> setB)
    {
        if (setA.Count == 0 && setB.Count == 0)
        {
            return 0d;
        }

        // Counting A's members found in B relies on both being sets, so duplicates cannot inflate
        // the result.
        var intersection = setA.Count(item => setB.Contains(item));
        // By inclusion-exclusion, {a,b,c} and {b,c,d} give intersection 2, union 3+3-2=4, and
        // distance 0.5.
        var union = setA.Count + setB.Count - intersection;
        return union == 0 ? 0d : 1d - (double)intersection / union;
    }
}
