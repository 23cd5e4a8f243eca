namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// A lettered span of a day: the original trace is only segmented, never
/// rewritten.
/// </summary>
public sealed record Segment(int Start, int End, LetterSet Letters);

/// <summary>
/// A day's letter sequence per group trace, plus convergence diagnostics:
/// the partitioning passes run and the number of patterns retired. Passes is
/// always at least one.
/// </summary>
public sealed record DayPartitionResult(
    IReadOnlyList<(long TraceKey, IReadOnlyList<Segment> Segments)> SegmentsByTrace,
    int Passes,
    int Retired);

/// <summary>
/// Trie over the final discovered orderings: the node where an ordering ends
/// carries that ordering's letter set. Built once per build, so per-trace
/// matching is a root-down trie walk.
/// </summary>
public sealed class OrderingIndex
{
    private readonly Node root = new();

    private OrderingIndex()
    {
    }

    /// <summary>Index the final orderings.</summary>
    public static OrderingIndex Build(IEnumerable<IReadOnlyList<int>> orderings)
    {
        OrderingIndex index = new();
        foreach (IReadOnlyList<int> ordering in orderings)
        {
            // Orderings that share a prefix share nodes, and a repeated ordering lands on the same
            // end node again. An empty ordering marks the root, which MatchesFrom never reads, so
            // it never matches.
            Node node = index.root;
            foreach (int symbol in ordering)
            {
                if (!node.Children.TryGetValue(symbol, out Node? child))
                {
                    child = new Node();
                    node.Children.Add(symbol, child);
                }
                node = child;
            }
            // Only the node ending the ordering carries its letter set.
            node.Letters = new LetterSet(ordering);
        }
        return index;
    }

    /// <summary>
    /// Match lengths and letter sets of every ordering starting at
    /// <paramref name="position"/>, longest first: one trie walk yielding
    /// every ordering that is a prefix of <paramref name="symbols"/>[position..].
    /// </summary>
    internal IReadOnlyList<(int Length, LetterSet Letters)> MatchesFrom(
        IReadOnlyList<int> symbols,
        int position)
    {
        Node node = root;
        List<(int Length, LetterSet Letters)> matches = new();
        for (int index = position; index < symbols.Count; index++)
        {
            // Stop at the first symbol that no ordering continues with; no longer match can exist
            // past it.
            if (!node.Children.TryGetValue(symbols[index], out Node? child))
            {
                break;
            }
            node = child;
            if (node.Letters is LetterSet letters)
            {
                // The length runs from position up to and including index.
                matches.Add((index + 1 - position, letters));
            }
        }
        // The walk meets shorter orderings first, so reversing puts the longest first, which
        // PartitionCandidates relies on. For example, orderings 1 2 and 1 2 3 over 1 2 3 give
        // lengths 3 then 2.
        matches.Reverse();
        return matches;
    }

    private sealed class Node
    {
        public LetterSet? Letters { get; set; }

        public Dictionary<int, Node> Children { get; } = new();
    }
}

/// <summary>
/// The day-wide partitioning: letter each group trace with the longest
/// non-retired orderings, retire the letter sets that occur in fewer traces
/// than the support threshold, and re-run until a pass retires nothing.
/// Recorded orderings are never rewritten.
/// </summary>
public static class DayPartition
{
    /// <summary>
    /// Partition one trace: in each unpartitioned region the longest
    /// non-retired ordering match (the earliest one on ties) becomes a
    /// segment, and the regions before and after it are partitioned the same
    /// way. Symbols no ordering covers stay unlettered.
    /// </summary>
    public static IReadOnlyList<Segment> LongestFirst(
        IReadOnlyList<int> symbols,
        OrderingIndex index,
        IReadOnlySet<LetterSet> retired)
    {
        return PartitionCandidates(Candidates(symbols, index), retired);
    }

    /// <summary>
    /// The full convergence loop over a day's traces in the given order,
    /// re-running after any pass that retires letter sets. The retired
    /// set only ever grows, and segments never use retired letter sets, so
    /// every further pass retires new ones and the loop terminates.
    /// </summary>
    public static DayPartitionResult PartitionTraces(
        IReadOnlyList<(long TraceKey, int[] Symbols)> traces,
        IEnumerable<IReadOnlyList<int>> orderings,
        int supportThreshold,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        OrderingIndex index = OrderingIndex.Build(orderings);

        // Matching depends only on the final ordering index, never on which
        // letters happen to be retired this pass, so it is computed once per
        // trace and reused by every partitioning pass below.
        List<(long TraceKey, IReadOnlyList<(int, LetterSet)>[] Candidates)> prepared = new();
        foreach ((long traceKey, int[] symbols) in traces)
        {
            cancellationToken.ThrowIfCancellationRequested();
            prepared.Add((traceKey, Candidates(symbols, index)));
        }

        // Retired sets only grow across passes, and their final count is reported as Retired.
        HashSet<LetterSet> retired = new();
        int passes = 0;
        while (true)
        {
            passes++;
            List<(long, IReadOnlyList<Segment>)> results = new();
            // Support is counted per distinct trace key. A letter set used by several segments in
            // one trace counts once, and traces that share a key count as one.
            Dictionary<LetterSet, HashSet<long>> tracesPerLetter = new();
            foreach ((long traceKey, IReadOnlyList<(int, LetterSet)>[] candidates) in prepared)
            {
                cancellationToken.ThrowIfCancellationRequested();
                IReadOnlyList<Segment> segments = PartitionCandidates(candidates, retired);
                results.Add((traceKey, segments));
                foreach (Segment segment in segments)
                {
                    if (!tracesPerLetter.TryGetValue(segment.Letters, out HashSet<long>? keys))
                    {
                        keys = new HashSet<long>();
                        tracesPerLetter.Add(segment.Letters, keys);
                    }
                    keys.Add(traceKey);
                }
            }

            // Only letter sets that won a segment in this pass can be retired; a set that is never
            // chosen is never counted. With a threshold of 1 or less nothing falls short, so a
            // single pass returns.
            List<LetterSet> minted = tracesPerLetter
                .Where(pair => pair.Value.Count < supportThreshold)
                .Select(pair => pair.Key)
                .ToList();
            // Only the last pass's segments are returned; earlier passes serve only to find
            // retirements.
            if (minted.Count == 0)
            {
                return new DayPartitionResult(results, passes, retired.Count);
            }
            // Every minted set came from a segment, so none of them was retired before. The
            // retired set therefore strictly grows, bounded by the indexed letter sets.
            retired.UnionWith(minted);
        }
    }

    /// <summary>
    /// Pre-match the final orderings at every symbol position, once per
    /// trace: shared by every partitioning pass for the day.
    /// </summary>
    private static IReadOnlyList<(int, LetterSet)>[] Candidates(
        IReadOnlyList<int> symbols,
        OrderingIndex index)
    {
        // An empty trace gives no candidates and therefore no segments.
        IReadOnlyList<(int, LetterSet)>[] candidates = new IReadOnlyList<(int, LetterSet)>[symbols.Count];
        for (int at = 0; at < symbols.Count; at++)
        {
            candidates[at] = index.MatchesFrom(symbols, at);
        }
        return candidates;
    }

    /// <summary>
    /// Longest-first partitioning over pre-matched candidates (longest
    /// first, as the index yields them): the longest non-retired ordering
    /// fitting in a region becomes a segment, and the regions before and
    /// after it are partitioned in turn; uncovered symbols stay unlettered.
    /// </summary>
    private static IReadOnlyList<Segment> PartitionCandidates(
        IReadOnlyList<(int Length, LetterSet Letters)>[] candidates,
        IReadOnlySet<LetterSet> retired)
    {
        // Explicit work stack over the regions not yet partitioned, so the
        // number of segments never turns into call-stack depth.
        List<Segment> segments = new();
        Stack<(int Start, int End)> remaining = new();
        // Regions are half-open, with Start inclusive and End exclusive, matching a segment's End
        // of start + length.
        remaining.Push((0, candidates.Length));
        while (remaining.Count > 0)
        {
            (int regionStart, int regionEnd) = remaining.Pop();
            Segment? best = null;
            int longest = 0;
            for (int start = regionStart; start < regionEnd; start++)
            {
                int room = regionEnd - start;
                // Later starts have even less room, so none of them can beat the current best.
                if (room <= longest)
                {
                    break;
                }
                foreach ((int length, LetterSet letters) in candidates[start])
                {
                    // The first fitting, non-retired match is the longest one
                    // at this position.
                    if (length > room || retired.Contains(letters))
                    {
                        continue;
                    }
                    // A match that is not strictly longer than the best so far ends the search
                    // here, which keeps the earlier start on a tie.
                    if (length <= longest)
                    {
                        break;
                    }
                    best = new Segment(start, start + length, letters);
                    longest = length;
                    break;
                }
            }
            // A region with no usable match is dropped, and its symbols stay unlettered.
            if (best is not null)
            {
                segments.Add(best);
                // Empty side regions are pushed too; their start loop never runs, so they yield
                // nothing.
                remaining.Push((regionStart, best.Start));
                remaining.Push((best.End, regionEnd));
            }
        }
        // The stack yields segments out of position order, so they are sorted by start.
        segments.Sort((left, right) => left.Start.CompareTo(right.Start));
        return segments;
    }
}
