namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// Depth-first ladder growth over exact contiguous k-grams. Every interactive
/// path of length k+1 is found by extending one interactive path of length k,
/// so stopping expansion at support < minimumSupport preserves completeness
/// down to the requested minimum length. Children are emitted only from the
/// frequent parent's own occurrences in sequence positions, never from a
/// whole-trace scan, so any k-gram that merely shares k-1 letters with a
/// frequent prefix costs nothing.
/// </summary>
internal static class ContiguousPatternMiner
{
    private const int CancellationStride = 4096;

    public static IReadOnlyList<MinedPattern> Mine(
        IReadOnlyList<int[]> sequences,
        int minimumSupport,
        int minPatternLength,
        int maxPatternLength,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A non-positive minimum is read as 1. Every grouped symbol has at least one occurrence,
        // so a threshold of 1 admits every symbol.
        int threshold = Math.Max(minimumSupport, 1);
        List<MinedPattern> mined = new();

        // Sequences and positions are scanned in ascending order, so each symbol's list is sorted
        // by sequence index. DistinctSequences relies on that order.
        Dictionary<int, List<Occurrence>> firstByStep = new();
        for (int sequenceIndex = 0; sequenceIndex < sequences.Count; sequenceIndex++)
        {
            int[] sequence = sequences[sequenceIndex];
            for (int position = 0; position < sequence.Length; position++)
            {
                Append(firstByStep, sequence[position],
                    new Occurrence(sequenceIndex, position));
            }
        }

        List<Extension> roots = FrequentInOrder(firstByStep, threshold);
        // This also covers a zero or negative minimum length.
        if (minPatternLength <= 1)
        {
            // Single-letter patterns are written directly from the frequent roots.
            foreach (Extension root in roots)
            {
                mined.Add(new MinedPattern([root.Symbol], root.Support));
            }
        }

        // Explicit-stack depth-first growth, so pattern depth does not consume
        // managed call stack; a frame derives its exact children when pushed
        // and siblings survive on the heap until visited. Cancellation is
        // re-checked once every CancellationStride visited children.
        List<int> prefix = new();
        Stack<Frame> stack = new();
        long visited = 0L;
        foreach (Extension root in roots)
        {
            // The prefix always spells the pattern of the frame on top of the stack. Popping the
            // root frame removes the root symbol, so the prefix is empty again before the next
            // root.
            prefix.Add(root.Symbol);
            stack.Push(new Frame(Children(
                sequences, root.Occurrences, prefix.Count, maxPatternLength, threshold)));
            while (stack.Count > 0)
            {
                Frame frame = stack.Peek();
                // Once all children are visited, drop this frame and remove its symbol from the
                // prefix.
                if (frame.NextChild == frame.Children.Count)
                {
                    stack.Pop();
                    prefix.RemoveAt(prefix.Count - 1);
                    continue;
                }

                Extension child = frame.Children[frame.NextChild++];
                // This counts children, not frames. With a stride of 4096 the token is checked at
                // the 4096th child, the 8192nd, and so on.
                if (++visited % CancellationStride == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                prefix.Add(child.Symbol);
                if (prefix.Count >= minPatternLength)
                {
                    // The pattern is copied because the prefix keeps changing as the walk goes on.
                    mined.Add(new MinedPattern([.. prefix], child.Support));
                }
                // A frame is pushed even when it has no children; the next iteration pops it
                // straight away and trims the prefix.
                stack.Push(new Frame(Children(
                    sequences, child.Occurrences, prefix.Count, maxPatternLength, threshold)));
            }
        }
        return mined;
    }

    /// <summary>
    /// The frequent single-step extensions of one occurrence list, in
    /// ordinal symbol order.
    /// Empty once <paramref name="prefixLength"/> reaches the maximum.
    /// </summary>
    private static IReadOnlyList<Extension> Children(
        IReadOnlyList<int[]> sequences,
        List<Occurrence> occurrences,
        int prefixLength,
        int maxPatternLength,
        int threshold)
    {
        // With a maximum of 3, a prefix of length 3 yields no children, so grown patterns never
        // exceed the maximum.
        if (prefixLength >= maxPatternLength)
        {
            return Array.Empty<Extension>();
        }
        Dictionary<int, List<Occurrence>> bySymbol = new();
        foreach (Occurrence occurrence in occurrences)
        {
            int[] sequence = sequences[occurrence.SequenceIndex];
            // Position marks the pattern's last symbol, so the child reads the step right after
            // it. An occurrence at a sequence's end has no extension. Each parent occurrence
            // yields at most one child, so child lists stay in ascending sequence order.
            int next = occurrence.Position + 1;
            if (next < sequence.Length)
            {
                Append(bySymbol, sequence[next],
                    new Occurrence(occurrence.SequenceIndex, next));
            }
        }
        return FrequentInOrder(bySymbol, threshold);
    }

    /// <summary>
    /// Group, threshold and order by ordinal symbol. The symbols are sorted
    /// rather than taken in dictionary enumeration order, so the result is
    /// deterministic for a fixed corpus.
    /// </summary>
    private static List<Extension> FrequentInOrder(
        Dictionary<int, List<Occurrence>> occurrencesBySymbol,
        int threshold)
    {
        int[] symbols = occurrencesBySymbol.Keys.ToArray();
        Array.Sort(symbols);
        List<Extension> extensions = new();
        foreach (int symbol in symbols)
        {
            List<Occurrence> shared = occurrencesBySymbol[symbol];
            // Support counts sequences, not occurrences: a run repeated three times in one
            // sequence adds only one.
            int support = DistinctSequences(shared);
            if (support >= threshold)
            {
                extensions.Add(new Extension(symbol, shared, support));
            }
        }
        return extensions;
    }

    /// <summary>
    /// A family's occurrences are generated in ascending sequence index
    /// (sequences are scanned in order), so distinct-sequence support is one
    /// linear pass over the list rather than a HashSet per symbol.
    /// </summary>
    private static int DistinctSequences(List<Occurrence> occurrences)
    {
        int support = 0;
        // Sequence indices start at 0, so -1 never equals the first one. For example, indices 0,
        // 0, 2, 5 give support 3.
        int last = -1;
        foreach (Occurrence occurrence in occurrences)
        {
            if (occurrence.SequenceIndex != last)
            {
                support++;
                last = occurrence.SequenceIndex;
            }
        }
        return support;
    }

    private static void Append(
        Dictionary<int, List<Occurrence>> occurrencesBySymbol,
        int symbol,
        Occurrence occurrence)
    {
        if (!occurrencesBySymbol.TryGetValue(symbol, out List<Occurrence>? occurrences))
        {
            occurrences = new List<Occurrence>();
            occurrencesBySymbol.Add(symbol, occurrences);
        }
        occurrences.Add(occurrence);
    }

    private readonly record struct Occurrence(int SequenceIndex, int Position);

    private sealed record Extension(
        int Symbol,
        List<Occurrence> Occurrences,
        int Support);

    /// <summary>
    /// One expanded node on the explicit growth stack: its frequent
    /// single-step children in ordinal order and the next child to descend.
    /// </summary>
    private sealed class Frame
    {
        public Frame(IReadOnlyList<Extension> children)
        {
            Children = children;
        }

        public IReadOnlyList<Extension> Children { get; }

        public int NextChild { get; set; }
    }
}
