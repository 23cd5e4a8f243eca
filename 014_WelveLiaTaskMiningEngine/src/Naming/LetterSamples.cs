using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Naming;

// Sampling for the letter naming: a few event texts that differ from each other as
// much as possible, drawn from across a cluster.
internal static class LetterSamples
{
    public const int CandidatePool = 400;

    // How much of a letter's mass the name-forming samples must cover.
    public const double MassCoverage = 0.9;

    public static IReadOnlyList<string> DiverseSamples(IReadOnlyList<string> texts, int count, IReadOnlyList<int>? weights = null)
    {
        if (texts.Count == 0 || count <= 0)
        {
            return [];
        }
        if (weights != null)
        {
            (texts, weights) = WithoutOutliers(texts, weights, MassCoverage);
        }
        if (texts.Count <= count)
        {
            return [.. texts];
        }
        // Candidate pool spread evenly across the cluster.
        long lastIndex = texts.Count - 1;
        // The index product is done in long so it cannot overflow on very large clusters. With
        // 1000 texts, step 1 maps to round(999 / 399) = 3. With fewer texts than the pool, steps
        // land on the same index, and Distinct keeps one of each.
        var candidateIndices = Enumerable.Range(0, CandidatePool).Select(step => (int)Math.Round(step * lastIndex / (CandidatePool - 1.0))).Distinct().Order().ToList();
        var candidates = candidateIndices.Select(index => texts[index]).ToList();
        if (candidates.Count <= count)
        {
            // Few distinct indices can leave the pool no larger than count; Take then changes
            // nothing.
            return candidates.Take(count).ToList();
        }
        var tokensOf = candidates.Select(Tokens).ToList();
        // Farthest-point sampling: each next sample is the most distinct of the
        // remaining candidates. A working set is drawn in proportion to its mass, so
        // its first sample is the one carrying the most of it.
        var start = 0;
        if (weights != null)
        {
            var candidateWeights = candidateIndices.Select(index => weights[index]).ToList();
            // Ties go to the earliest candidate. Without weights the walk starts at candidate 0.
            start = FirstMaximum(candidateWeights.Count, index => candidateWeights[index]);
        }
        var selected = new List<int> { start };
        // Each entry holds 1 minus the Jaccard similarity to the nearest sample chosen so far, and
        // chosen ones sit at 0.
        var distance = tokensOf.Select(tokens => 1.0 - Similarity(tokensOf[start], tokens)).ToArray();
        var sampleCount = Math.Min(count, candidates.Count);
        while (selected.Count < sampleCount)
        {
            var next = FirstMaximum(candidates.Count, index => distance[index]);
            // If the farthest pick is already chosen, every distance is 0. Nothing new is left, so
            // fewer than count samples come back.
            if (selected.Contains(next))
            {
                break;
            }
            selected.Add(next);
            for (var index = 0; index < tokensOf.Count; index++)
            {
                distance[index] = Math.Min(distance[index], 1.0 - Similarity(tokensOf[next], tokensOf[index]));
            }
        }
        // Samples come back in cluster order, not the order they were picked.
        return selected.Order().Select(index => candidates[index]).ToList();
    }

    /// <summary>
    /// Ties keep the lowest index, and a count of 0 or 1 yields 0.
    /// </summary>
    private static int FirstMaximum(int count, Func<int, double> valueOf)
    {
        var best = 0;
        for (var index = 1; index < count; index++)
        {
            if (valueOf(index) > valueOf(best))
            {
                best = index;
            }
        }
        return best;
    }

    public static IReadOnlySet<string> Tokens(string eventText)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        foreach (System.Text.RegularExpressions.Match match in SampleToken.Matches(eventText))
        {
            // Group 0 is the whole match. Only captured names, ids, path steps and pipe-bounded
            // fields become tokens.
            for (var group = 1; group < match.Groups.Count; group++)
            {
                var value = match.Groups[group];
                if (value.Success && value.Value.Length > 0)
                {
                    tokens.Add(value.Value);
                }
            }
        }
        // The text before the first field separator counts as one token of its own.
        var pipe = eventText.IndexOf('|', StringComparison.Ordinal);
        var name = (pipe >= 0 ? eventText[..pipe] : eventText).Trim();
        if (name.Length > 0)
        {
            tokens.Add(name);
        }
        return tokens;
    }

    /// <summary>
    /// Matches do not overlap: the pipe that closes one field is not reused to open the next.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SampleToken = new(
        @"@Name='([^']+)'|@AutomationId='([^']+)'|/(\w+)|\|\s*([^|]+?)\s*\|",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static double Similarity(IReadOnlySet<string> left, IReadOnlySet<string> right)
    {
        if (left.Count == 0 && right.Count == 0)
        {
            return 1.0;
        }
        // Membership is tested with the right set's own comparer. Example: {a,b} against {b,c}
        // shares 1 of 3, giving 1/3.
        var shared = left.Count(right.Contains);
        var union = left.Count + right.Count - shared;
        return union <= 0 ? 1.0 : (double)shared / union;
    }

    // The values that together cover the given share of the total weight, heaviest
    // first, plus every other value at least as heavy as the lightest of them.
    public static (IReadOnlyList<T> Values, IReadOnlyList<int> Weights) WithoutOutliers<T>(IReadOnlyList<T> items, IReadOnlyList<int> weights, double coverage = MassCoverage)
    {
        if (items.Count == 0)
        {
            return ([], []);
        }
        // Weights are summed in long to avoid overflow. A zero total becomes 1 so the ratio is
        // defined; coverage is then never reached, the floor falls to 0 and everything is kept.
        var total = weights.Sum(weight => (long)weight);
        if (total == 0)
        {
            total = 1;
        }
        var byWeight = Enumerable.Range(0, items.Count).OrderByDescending(index => weights[index]).ToList();
        var massFloor = int.MaxValue;
        long running = 0;
        foreach (var index in byWeight)
        {
            massFloor = Math.Min(massFloor, weights[index]);
            running += weights[index];
            if ((double)running / total >= coverage)
            {
                break;
            }
        }
        // Every value as heavy as the floor stays, so ties at the cut all survive. Input order is
        // kept.
        var kept = Enumerable.Range(0, weights.Count).Where(index => weights[index] >= massFloor).ToList();
        return (kept.Select(index => items[index]).ToList(), kept.Select(index => weights[index]).ToList());
    }
}
