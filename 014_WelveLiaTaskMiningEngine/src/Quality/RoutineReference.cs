namespace WelveLia.TaskMining.Engine.Quality;

/// <summary>
/// The machine's own routine reference: the known operations (documented or
/// recorded as custom processes) and the transition-level footprint they
/// yield across traces. Documented procedures are read from directly-follows
/// footprints over the known steps. It says which known step lies in a
/// recurring procedure, never that a transition deviates from one.
/// </summary>
internal sealed class RoutineReference
{
    /// <summary>
    /// Two is the floor because each trace counts a pair at most once, so a pair has to recur in at
    /// least two separate traces to count.
    /// </summary>
    private const int MinThresholdTraces = 2;

    private RoutineReference(
        IReadOnlyDictionary<long, bool[]> routineByTrace,
        IReadOnlyDictionary<long, bool[]> knownByTrace,
        int thresholdTraces,
        double share)
    {
        RoutineByTrace = routineByTrace;
        KnownByTrace = knownByTrace;
        ThresholdTraces = thresholdTraces;
        Share = share;
    }

    /// <summary>For each trace, per step: does it lie in a documented procedure?</summary>
    public IReadOnlyDictionary<long, bool[]> RoutineByTrace { get; }

    /// <summary>For each trace, per step: is its operation documented/known at all?</summary>
    public IReadOnlyDictionary<long, bool[]> KnownByTrace { get; }

    /// <summary>The traces a neighbouring pair has to clear.</summary>
    public int ThresholdTraces { get; }

    /// <summary>Known steps that lie in a documented procedure, share of all known steps.</summary>
    public double Share { get; }

    /// <param name="sequences">
    /// Per trace (by log id, in canonical trace order): the scope-filtered
    /// operation hashes, in capture-time order (occurrence order breaking
    /// ties).
    /// </param>
    /// <param name="knownHashes">The operation hashes documented or recorded as custom processes.</param>
    public static RoutineReference Build(
        IReadOnlyList<(long LogId, IReadOnlyList<string> Hashes)> sequences,
        IReadOnlySet<string> knownHashes,
        int thresholdTraces,
        CancellationToken cancellationToken)
    {
        // A documented procedure is a directly-follows pair that recurs across
        // separate traces in the known steps; glue a known step into a pair
        // only when that cross-trace count clears the threshold. Within-trace
        // repetition (a loop) never counts — a procedure recurring across
        // separate cases.
        var runsByTrace = new List<(long Log, int Steps, List<string> Runs, List<List<int>> Spans)>(sequences.Count);
        var pairCounts = new Dictionary<(string, string), int>();
        foreach (var (logId, hashes) in sequences)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (runs, spans) = RunsOfKnown(hashes, knownHashes);
            runsByTrace.Add((logId, hashes.Count, runs, spans));
            // A set, so a pair repeated inside one trace (a loop) adds only one to its cross-trace
            // count.
            var inTrace = new HashSet<(string, string)>();
            for (int index = 0; index + 1 < runs.Count; index++)
                inTrace.Add((runs[index], runs[index + 1]));
            foreach (var pair in inTrace)
                pairCounts[pair] = pairCounts.GetValueOrDefault(pair) + 1;
        }

        // Caller thresholds below the floor are raised to it. For example, 0 or 1 becomes 2.
        var threshold = Math.Max(MinThresholdTraces, thresholdTraces);
        var routineByTrace = new Dictionary<long, bool[]>();
        var knownByTrace = new Dictionary<long, bool[]>();
        var knownTotal = 0L;
        var routineKnownTotal = 0L;
        foreach (var (logId, stepCount, runs, spans) in runsByTrace)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var routine = new bool[stepCount];
            var known = new bool[stepCount];
            foreach (var occurrences in spans)
                foreach (var step in occurrences)
                    known[step] = true;

            for (int index = 0; index + 1 < runs.Count; index++)
            {
                // The lookup always finds the pair, because the counts were built from these same
                // runs.
                if (pairCounts[(runs[index], runs[index + 1])] >= threshold)
                {
                    // A run stands for every step it collapsed, so all of those steps are marked,
                    // not only the first.
                    foreach (var step in spans[index])
                        routine[step] = true;
                    foreach (var step in spans[index + 1])
                        routine[step] = true;
                }
            }

            routineByTrace.Add(logId, routine);
            knownByTrace.Add(logId, known);
            knownTotal += known.Count(flag => flag);
            // Routine steps are always a subset of known steps, because spans hold only known
            // indices. So the share lies in [0, 1].
            routineKnownTotal += routine.Count(flag => flag);
        }

        // With no known steps at all the share is 0, not NaN. For example, 4 routine out of 10
        // known gives 0.4.
        var share = knownTotal > 0L ? (double)routineKnownTotal / knownTotal : 0d;
        return new RoutineReference(routineByTrace, knownByTrace, threshold, share);
    }

    /// <summary>
    /// The known-step subsequence of <paramref name="hashes"/>, the known
    /// steps in consecutive runs of identical hashes counted once, and the
    /// step indices each known-step position stands for.
    /// </summary>
    private static (List<string> Runs, List<List<int>> Spans) RunsOfKnown(
        IReadOnlyList<string> hashes,
        IReadOnlySet<string> knownHashes)
    {
        var runs = new List<string>();
        var spans = new List<List<int>>();
        for (int index = 0; index < hashes.Count; index++)
        {
            var hash = hashes[index];
            if (!knownHashes.Contains(hash))
                continue;
            // Unknown steps were skipped above, so A, unknown, A still collapses into one run A
            // with span [0, 2]. A pair of identical hashes therefore never forms.
            if (runs.Count > 0 && string.Equals(runs[^1], hash, StringComparison.Ordinal))
                spans[^1].Add(index);
            else
            {
                runs.Add(hash);
                spans.Add([index]);
            }
        }

        return (runs, spans);
    }
}
