using WelveLia.TaskMining.Engine.Common;

namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>Stage 4 of the methodology: assembling operations from a partition
/// and a merged segmentation.</summary>
public static class OperationAssembly
{
    /// <summary>The addressable event windows of a segmented trace, aligned
    /// one-to-one with its segments: window <c>w</c> spans from segment
    /// <c>w</c>'s first event to its last event. A window that would overlap
    /// the next one loses its tail to it, keeping the windows disjoint and
    /// ascending.</summary>
    public static IReadOnlyList<EventWindow> SegmentWindows(
        IReadOnlyList<Segment> segments, IReadOnlyList<SpannedLetter> spanned)
    {
        var windows = new List<EventWindow>();

        foreach (var segment in segments)
        {
            // Segments must be non-empty (End > Start). Window w spans from the first event of
            // segment w's first letter to the last event of its last letter.
            var firstEvent = spanned[segment.Start].FirstEvent;
            var lastEvent = spanned[segment.End - 1].LastEvent;

            // The earlier window is the one trimmed. For example, windows [10, 25] followed by a
            // segment starting at event 20 become [10, 19] and [20, …].
            if (windows.Count > 0 && windows[^1].LastEvent >= firstEvent)
                windows[^1] = windows[^1] with { LastEvent = firstEvent - 1 };

            windows.Add(new EventWindow(firstEvent, lastEvent));
        }

        return windows;
    }

    /// <summary>Every family from <paramref name="segmentsByTrace"/>, ranked by
    /// the number of traces it occurs in, then by its occurrences, then by
    /// textual order of its most-used ordering. Trace ids are listed in textual
    /// order; windows keep trace order.</summary>
    public static IReadOnlyList<AssembledOperation> FromPartition(
        IReadOnlyList<(long TraceId, IReadOnlyList<Segment> Segments)> segmentsByTrace,
        IReadOnlyDictionary<long, IReadOnlyList<SpannedLetter>> spannedByTrace)
    {
        var orderingsOf = new Dictionary<LetterSet, Dictionary<int[], int>>();
        var windowsOf = new Dictionary<LetterSet, Dictionary<long, List<EventWindow>>>();

        foreach (var (traceId, segments) in segmentsByTrace)
        {
            // Every trace in segmentsByTrace needs an entry here, or the indexer throws.
            var spanned = spannedByTrace[traceId];
            // There is one window per segment, so windows[index] below belongs to segments[index].
            var windows = SegmentWindows(segments, spanned);

            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                var sequence = new int[segment.End - segment.Start];
                for (var position = segment.Start; position < segment.End; position++)
                    sequence[position - segment.Start] = spanned[position].Letter;

                // Array keys need SequenceEquality. Otherwise, equal orderings from different
                // segments would be counted separately by reference.
                if (!orderingsOf.TryGetValue(segment.Letters, out var orderings))
                    orderingsOf.Add(segment.Letters, orderings = new Dictionary<int[], int>(SequenceEquality.Instance));
                orderings[sequence] = orderings.GetValueOrDefault(sequence) + 1;

                if (!windowsOf.TryGetValue(segment.Letters, out var family))
                    windowsOf.Add(segment.Letters, family = []);
                if (!family.TryGetValue(traceId, out var traceWindows))
                    family.Add(traceId, traceWindows = []);
                traceWindows.Add(windows[index]);
            }
        }

        // Days counts the distinct traces holding the family, and Occurrences counts all of its
        // windows. Variants[0] always exists because every key received at least one ordering.
        return [.. orderingsOf.Keys
            .Select(letters => new Summary(
                letters,
                VariantsOf(orderingsOf[letters]),
                windowsOf[letters].Count,
                windowsOf[letters].Values.Sum(windows => windows.Count)))
            .OrderByDescending(summary => summary.Days)
            .ThenByDescending(summary => summary.Occurrences)
            .ThenBy(summary => summary.Variants[0].Variant, TextualOrder.Sequences)
            .Select(summary =>
            {
                var traceWindows = windowsOf[summary.Letters];
                var traceIds = traceWindows.Keys.Order(TextualOrder.Longs).ToList();
                // RepetitionMax is the largest number of windows the family has in any single
                // trace.
                return new AssembledOperation(
                    summary.Variants[0].Variant,
                    traceIds,
                    traceWindows.Values.Max(windows => windows.Count),
                    summary.Occurrences,
                    [.. traceIds.Select(traceId => (traceId, (IReadOnlyList<EventWindow>)traceWindows[traceId]))],
                    summary.Variants);
            })];
    }

    /// <summary>Orderings ranked most-used first, shorter first among equals,
    /// retaining their frequencies.</summary>
    private static IReadOnlyList<(int[] Variant, int Count)> VariantsOf(Dictionary<int[], int> counts)
        => [.. counts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key.Length)
            .ThenBy(pair => pair.Key, TextualOrder.Sequences)
            .Select(pair => (pair.Key, pair.Value))];

    /// <summary>
    /// Holds the ranking keys, so each family's variants are ranked once before the families are
    /// sorted.
    /// </summary>
    private sealed record Summary(
        LetterSet Letters,
        IReadOnlyList<(int[] Variant, int Count)> Variants,
        int Days,
        int Occurrences);

    /// <summary>
    /// Compares by content. Arrays used as dictionary keys must not change after insertion, or
    /// their stored hash goes stale.
    /// </summary>
    internal sealed class SequenceEquality : IEqualityComparer<int[]>
    {
        public static SequenceEquality Instance { get; } = new();

        public bool Equals(int[]? left, int[]? right)
            => left == right || (left is not null && right is not null && left.AsSpan().SequenceEqual(right));

        public int GetHashCode(int[] sequence)
        {
            var hash = new HashCode();
            foreach (var letter in sequence) hash.Add(letter);
            return hash.ToHashCode();
        }
    }
}
