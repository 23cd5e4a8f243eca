using WelveLia.TaskMining.Engine.Common;

namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>Stage 3 of the methodology: merging letter-sets into families. Letter
/// iteration in every weighted sum is ascending order, so results are
/// reproducible across platforms.</summary>
public static class OperationFamilies
{
    /// <summary>Occurrence mass per letter-set: the letters covered by its
    /// segments, summed over all segments.</summary>
    public static IReadOnlyDictionary<LetterSet, double> Masses(
        IReadOnlyList<(long TraceId, IReadOnlyList<Segment> Segments)> segmentsByTrace)
    {
        var masses = new Dictionary<LetterSet, double>();
        foreach (var (_, segments) in segmentsByTrace)
            foreach (var segment in segments)
                masses[segment.Letters] = masses.GetValueOrDefault(segment.Letters) + (segment.End - segment.Start);
        return masses;
    }

    /// <summary>Family assignment: iterate letter-sets by mass descending (ties
    /// in textual order of their letters); each joins the family with the
    /// highest idf-weighted Jaccard similarity clearing
    /// <paramref name="threshold"/>, else founds a new family. Returns each
    /// letter-set's family member.</summary>
    public static IReadOnlyDictionary<LetterSet, LetterSet> Families(
        IReadOnlyDictionary<LetterSet, double> masses, double threshold, CancellationToken cancellationToken)
    {
        // Weights come from every letter-set at once, so every similarity in this pass uses the
        // same idf.
        var weights = LetterWeights([.. masses.Keys]);
        var index = new Dictionary<int, List<int>>();
        var found = new List<LetterSet>();
        var familyOf = new Dictionary<LetterSet, LetterSet>();

        // Heaviest first, so each family's founder is its heaviest member. Members always map
        // straight to a founder, never through another member.
        foreach (var letters in masses.Keys
            .OrderByDescending(letters => masses[letters])
            .ThenBy(letters => letters.TextuallySorted, TextualOrder.Sequences))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only families sharing a letter can score above zero — an inverted
            // index turns the scan over all families into a scan over the
            // candidates that matter, with identical winners and tie-breaks.
            var candidates = new SortedSet<int>();
            // Zero-weight letters are skipped, because a family sharing only those letters would
            // score 0 and could never win.
            foreach (var letter in letters.Letters)
                if (weights[letter] > 0 && index.TryGetValue(letter, out var holders))
                    candidates.UnionWith(holders);

            // Iterating the ascending set keeps the strict-greater argmax —
            // ties to the family founded first.
            LetterSet? best = null;
            // Starting at 0 with a strict comparison means a score of 0 never picks a family, even
            // when threshold is 0 or below.
            double bestScore = 0;
            foreach (var candidate in candidates)
            {
                var score = WeightedJaccard(letters, found[candidate], weights);
                if (score > bestScore) { best = found[candidate]; bestScore = score; }
            }

            if (best is not null && bestScore >= threshold)
            {
                familyOf[letters] = best;
            }
            else
            {
                familyOf[letters] = letters;
                foreach (var letter in letters.Letters)
                {
                    if (!index.TryGetValue(letter, out var holders))
                        index.Add(letter, holders = []);
                    // found.Count taken before the Add below is the founder's position in found.
                    holders.Add(found.Count);
                }
                found.Add(letters);
            }
        }

        return familyOf;
    }

    /// <summary>Every segment's letter-set rewritten to its family's member.</summary>
    public static IReadOnlyList<(long TraceId, IReadOnlyList<Segment> Segments)> Merge(
        IReadOnlyList<(long TraceId, IReadOnlyList<Segment> Segments)> segmentsByTrace,
        IReadOnlyDictionary<LetterSet, LetterSet> familyOf)
        => [.. segmentsByTrace.Select(item =>
            (item.TraceId, (IReadOnlyList<Segment>)[.. item.Segments.Select(segment => segment with
            {
                Letters = familyOf[segment.Letters],
            })]))];

    /// <summary>Inverse-document weights idf(λ) = ln(N / n(λ)) over the
    /// letter-sets offered, N being their number and n(λ) the number holding
    /// λ — letters all letter-sets share carry none.</summary>
    internal static IReadOnlyDictionary<int, double> LetterWeights(IReadOnlyCollection<LetterSet> letterSets)
    {
        var sharedBy = new Dictionary<int, int>();
        foreach (var letters in letterSets)
            foreach (var letter in letters.Letters)
                sharedBy[letter] = sharedBy.GetValueOrDefault(letter) + 1;

        // With 4 letter-sets, a letter held by 1 gets ln 4 ≈ 1.39, one held by 2 gets ln 2 ≈ 0.69,
        // and one held by all 4 gets 0. A single letter-set gives every letter 0.
        return sharedBy.ToDictionary(pair => pair.Key, pair => Math.Log((double)letterSets.Count / pair.Value));
    }

    /// <summary>Σᵢ idf(λᵢ) · [λᵢ ∈ X ∩ Y] / Σᵢ idf(λᵢ) · [λᵢ ∈ X ∪ Y] — weighted
    /// Jaccard similarity. When the union carries no weight it is 1 for equal
    /// letter-sets and 0 otherwise.</summary>
    internal static double WeightedJaccard(LetterSet left, LetterSet right, IReadOnlyDictionary<int, double> weights)
    {
        // Both arrays are ascending, so the merge walk visits the union once in ascending letter
        // order, keeping the compensated sums reproducible. Every letter looked up must have a
        // weight.
        var leftLetters = left.AscendingLetters;
        var rightLetters = right.AscendingLetters;

        var union = new CompensatedSum.Accumulator();
        var intersection = new CompensatedSum.Accumulator();
        var i = 0;
        var j = 0;
        while (i < leftLetters.Length && j < rightLetters.Length)
        {
            var leftLetter = leftLetters[i];
            var rightLetter = rightLetters[j];
            if (leftLetter < rightLetter) { union.Add(weights[leftLetter]); i++; }
            else if (rightLetter < leftLetter) { union.Add(weights[rightLetter]); j++; }
            else { var weight = weights[leftLetter]; union.Add(weight); intersection.Add(weight); i++; j++; }
        }
        while (i < leftLetters.Length) union.Add(weights[leftLetters[i++]]);
        while (j < rightLetters.Length) union.Add(weights[rightLetters[j++]]);

        var denominator = union.Total;
        // For example, X = {1, 2} and Y = {2, 3} with all weights 1 give 1 / 3. A zero denominator
        // means every letter weighs 0, as when only one letter-set was offered.
        return denominator == 0 ? (left.Equals(right) ? 1.0 : 0.0) : intersection.Total / denominator;
    }
}
