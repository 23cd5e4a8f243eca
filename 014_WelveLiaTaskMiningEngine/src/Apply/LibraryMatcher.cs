/*
 * Maps the collapsed letter sequences of traces onto model operations. Operation orderings are
 * split into a global table and per-department tables, and for each department found in the traces
 * a Library merges both and is cached. Each trace is collapsed and split into segments, longest
 * first, against its library's index. Each segment's letters then name an operation, and the event
 * windows are grouped by operation and trace. SpeakingLetters separately filters a hash-to-letter
 * map down to letters not marked mute.
 */
namespace WelveLia.TaskMining.Engine.Apply;

using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Operations;

/// <summary>Matches one model library against collapsed staff traces.</summary>
public static class LibraryMatcher
{
    /// <summary>
    /// Library entries whose model letter is not mute: the speaking letters. A letter marked mute
    /// in the model never qualifies.
    /// </summary>
    public static IReadOnlyDictionary<string, int> SpeakingLetters(
        IReadOnlyDictionary<string, int> letterByHash,
        IEnumerable<ModelLetter> letters)
    {
        // These are the cluster ids of mute letters; any hash mapped to one of them is dropped,
        // and every other entry is copied unchanged.
        var encoded = letters.Where(letter => letter.IsMute).Select(letter => letter.ClusterId).ToHashSet();
        var speaking = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (hash, clusterId) in letterByHash)
        {
            if (!encoded.Contains(clusterId))
            {
                speaking.Add(hash, clusterId);
            }
        }

        return speaking;
    }

    public static IReadOnlyList<LibraryMatch> Match(
        IReadOnlyList<(long TraceId, IReadOnlyList<SpannedLetter> Letters)> traces,
        IReadOnlyList<ModelOperation> operations,
        IReadOnlyDictionary<long, string> departmentByTrace,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (global, byDepartment) = OrderingsByDepartment(operations);
        var libraries = new Dictionary<string, Library>(StringComparer.Ordinal);
        var matched = new Dictionary<int, List<(long TraceId, List<EventWindow> Spans)>>();
        foreach (var (traceId, items) in traces)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A trace with no department, or an empty one, is filed under "NO_DEPARTMENT", which
            // still gets the global orderings.
            var department = departmentByTrace.TryGetValue(traceId, out var found) && !string.IsNullOrEmpty(found)
                ? found
                : "NO_DEPARTMENT";
            if (!libraries.TryGetValue(department, out var library))
            {
                // Each department's library is built the first time that department appears and
                // reused for its later traces.
                library = Library.Of(global, byDepartment.GetValueOrDefault(department));
                libraries.Add(department, library);
            }

            // With no orderings there is nothing to match, so the trace is skipped.
            if (library.OperationByOrdering.Count == 0)
            {
                continue;
            }

            var collapsed = SpannedLetters.Collapse(items);
            var sequence = collapsed.Select(item => item.Letter).ToArray();
            // No letter sets are retired here, so the shared empty NoRetired set is passed.
            var segments = DayPartition.LongestFirst(sequence, library.Index, NoRetired);
            if (segments.Count == 0)
            {
                continue;
            }

            var spans = OperationAssembly.SegmentWindows(segments, collapsed);
            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                // The segment's Start..End slice of the collapsed letters is the key into the
                // merged ordering table; the value is the operation's index in operations.
                var operation = library.OperationByOrdering[sequence[segment.Start..segment.End]];
                if (!matched.TryGetValue(operation, out var occurrences))
                {
                    occurrences = [];
                    matched.Add(operation, occurrences);
                }

                // A new occurrence starts only when the last recorded trace differs, so
                // consecutive segments of one trace for the same operation share one span list.
                if (occurrences.Count == 0 || occurrences[^1].TraceId != traceId)
                {
                    occurrences.Add((traceId, []));
                }

                occurrences[^1].Spans.Add(spans[index]);
            }
        }

        var result = new List<LibraryMatch>();
        // Results follow operation index order and include only operations matched at least once,
        // reported by LocalId.
        for (var operation = 0; operation < operations.Count; operation++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (matched.TryGetValue(operation, out var occurrences))
            {
                result.Add(new LibraryMatch(
                    operations[operation].LocalId,
                    occurrences.Select(entry => (entry.TraceId, (IReadOnlyList<EventWindow>)entry.Spans)).ToList()));
            }
        }

        return result;
    }

    private static readonly IReadOnlySet<LetterSet> NoRetired = new HashSet<LetterSet>();

    private static (Dictionary<int[], int> Global, Dictionary<string, Dictionary<int[], int>> ByDepartment) OrderingsByDepartment(
        IReadOnlyList<ModelOperation> operations)
    {
        var global = new Dictionary<int[], int>(OperationAssembly.SequenceEquality.Instance);
        var byDepartment = new Dictionary<string, Dictionary<int[], int>>(StringComparer.Ordinal);
        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            var table = global;
            // Operations with a department go into that department's table; those with none go
            // into the global one.
            if (operation.Department is { } department)
            {
                if (!byDepartment.TryGetValue(department, out var departmentTable))
                {
                    departmentTable = new Dictionary<int[], int>(OperationAssembly.SequenceEquality.Instance);
                    byDepartment.Add(department, departmentTable);
                }

                table = departmentTable;
            }

            // When variant sequences exist they replace the main sequence as the operation's
            // orderings.
            IReadOnlyList<int[]> sequences = operation.VariantSequences.Count > 0
                ? operation.VariantSequences
                : [operation.Sequence];
            foreach (var sequence in sequences)
            {
                // TryAdd keeps the first operation that claims an ordering within a table; if
                // operations 2 and 5 both list [1, 2] globally, [1, 2] maps to 2.
                table.TryAdd(sequence, index);
            }
        }

        return (global, byDepartment);
    }

    /// <summary>One staff library plus the global orderings any trace may fall back on.</summary>
    private sealed record Library(OrderingIndex Index, IReadOnlyDictionary<int[], int> OperationByOrdering)
    {
        /// <summary>Index over the global and the staff orderings; the staff wins ties.</summary>
        public static Library Of(Dictionary<int[], int> global, Dictionary<int[], int>? department)
        {
            // The global table is copied first, and department entries then overwrite any equal
            // ordering.
            var merged = new Dictionary<int[], int>(global, OperationAssembly.SequenceEquality.Instance);
            if (department is not null)
            {
                foreach (var (sequence, operation) in department)
                {
                    merged[sequence] = operation;
                }
            }

            // The index is built from exactly the keys of the merged table stored beside it.
            return new Library(OrderingIndex.Build(merged.Keys), merged);
        }
    }
}
