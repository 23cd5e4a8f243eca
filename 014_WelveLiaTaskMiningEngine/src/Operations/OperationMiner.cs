using WelveLia.TaskMining.Engine.Common;

namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// Mines operations from letter sequences. Traces are partitioned by
/// department. Each partition's frequent contiguous letter patterns are mined
/// at a support threshold counted in traces, and the traces are partitioned
/// into segments. The segments are assembled into operations. When
/// CollapseConsecutive is set, the candidate letters are collapsed before
/// mining: consecutive repeats and back-to-back repeating blocks fold to one
/// occurrence.
/// </summary>
public static class OperationMiner
{
    // Upper bound on the trace-count threshold.
    private const int MinSupportTraces = 6;

    /// <summary>
    /// Share of a partition's sequences, rounded, used as the baseline
    /// support threshold.
    /// </summary>
    private const double MaxSupportShare = 0.1;

    // Lower bound of the baseline threshold.
    private const int MinSupportCapTraces = 3;

    /// <summary>
    /// Operations get LocalIds numbered across all partitions in department order. The summary
    /// maxima are 0 when nothing is mined.
    /// </summary>
    public static (IReadOnlyList<Operation> Operations, OperationMiningSummary Summary) Mine(
        LetterSequences sequences, IReadOnlyDictionary<long, string> departments,
        MineSettings settings, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The MaxTrainSequences cap is applied to all traces before partitioning, so it limits the
        // total, and a department whose traces are all short can lose every one of them to it.
        var traces = SelectMiningTraces(sequences, settings.MaxTrainSequences);
        var partitions = PartitionByDepartment(traces, departments);
        var operations = new List<Operation>();
        var minedPatterns = 0;
        foreach (var (department, partitionTraces) in partitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (partitionOperations, partitionPatterns) =
                MineTraces(partitionTraces, settings, cancellationToken);
            minedPatterns += partitionPatterns;
            foreach (var operation in partitionOperations)
            {
                // The per-partition LocalId is replaced by the running count, so ids run from 0 to
                // n-1 over the whole result without gaps.
                operations.Add(operation with { LocalId = operations.Count, Department = department });
            }
        }
        // DefaultIfEmpty keeps Max from throwing when no partition yields an operation.
        var summary = new OperationMiningSummary(
            operations.Count, partitions.Count, minedPatterns,
            operations.Select(operation => operation.Length).DefaultIfEmpty(0).Max(),
            operations.Select(operation => operation.Support).DefaultIfEmpty(0).Max(),
            operations.Select(operation => operation.RepetitionMax).DefaultIfEmpty(0).Max());
        return (operations, summary);
    }

    /// <summary>
    /// The support threshold in traces: min(MinSupportTraces,
    /// max(MinSupportCapTraces, round(share * sequences))), raised to
    /// ceil(minSupport * sequences) when minSupport is positive, and kept
    /// between 1 and the sequence count.
    /// </summary>
    internal static int SupportThresholdTraces(int sequenceCount, double minSupport)
    {
        // The threshold is never below 1, also for an empty partition.
        if (sequenceCount <= 0)
        {
            return 1;
        }
        // Math.Round rounds halves to even. For 40 sequences the baseline is 4 and the threshold
        // 4; for 100 the baseline is 10, capped to 6; for 2 the sequence count bounds it to 2.
        var baseline = Math.Max(MinSupportCapTraces, (int)Math.Round(MaxSupportShare * sequenceCount));
        var cap = Math.Min(Math.Min(MinSupportTraces, baseline), sequenceCount);
        if (minSupport > 0)
        {
            // minSupport can only raise the threshold, also past the cap of 6: 40 sequences at
            // 0.25 give 10. A share above 1 is clipped to the sequence count below.
            cap = Math.Max(cap, (int)Math.Ceiling(minSupport * sequenceCount));
        }
        return Math.Max(1, Math.Min(cap, sequenceCount));
    }

    /// <summary>
    /// Mines the operations of a single partition of traces.
    /// </summary>
    internal static IReadOnlyList<Operation> MinePartition(
        IReadOnlyList<(long TraceId, int[] Letters)> traces, MineSettings settings, CancellationToken cancellationToken)
    {
        return MineTraces(traces, settings, cancellationToken).Operations;
    }

    private static IReadOnlyList<(long TraceId, int[] Letters)> SelectMiningTraces(
        LetterSequences sequences, int? maxSequences)
    {
        var all = sequences.TraceIds.Select(traceId =>
            (TraceId: traceId, Letters: sequences.LettersOf(traceId))).ToList();
        // Without a cap, or when the cap is not exceeded, every trace is kept in TraceIds order.
        // Otherwise equal lengths are ordered by trace id under TextualOrder.Longs, so the choice
        // does not depend on input order.
        if (maxSequences is null || all.Count <= maxSequences.Value)
        {
            return all;
        }
        // the longest sequences are used first
        return all.OrderByDescending(trace => trace.Letters.Length)
            .ThenBy(trace => trace.TraceId, TextualOrder.Longs)
            .Take(maxSequences.Value)
            .ToList();
    }

    private static List<(string? Name, IReadOnlyList<(long TraceId, int[] Letters)> Traces)> PartitionByDepartment(
        IReadOnlyList<(long TraceId, int[] Letters)> traces, IReadOnlyDictionary<long, string> departments)
    {
        // An empty department map gives one partition named null, and its operations carry a null
        // Department.
        if (departments.Count == 0)
        {
            return [(null, traces)];
        }
        var buckets = new Dictionary<string, List<(long TraceId, int[] Letters)>>(StringComparer.Ordinal);
        foreach (var trace in traces)
        {
            // Traces missing from the map or mapped to an empty name share the NO_DEPARTMENT
            // bucket, together with any department actually called that.
            var name = departments.TryGetValue(trace.TraceId, out var department) && !string.IsNullOrEmpty(department)
                ? department : "NO_DEPARTMENT";
            if (!buckets.TryGetValue(name, out var bucket))
            {
                buckets.Add(name, bucket = []);
            }
            bucket.Add(trace);
        }
        // Ordinal key order fixes the partition order and with it the LocalIds. Traces keep their
        // input order within each bucket.
        return [.. buckets.Keys.Order(StringComparer.Ordinal)
            .Select(department => (department, (IReadOnlyList<(long TraceId, int[] Letters)>)buckets[department]))];
    }

    private static (IReadOnlyList<Operation> Operations, int MinedPatternCount) MineTraces(
        IReadOnlyList<(long TraceId, int[] Letters)> traces, MineSettings settings, CancellationToken cancellationToken)
    {
        // candidates are the letters mined for patterns, collapsed only when
        // CollapseConsecutive is set; displays are always collapsed and keep
        // the event spans of each collapsed letter
        var candidates = new List<int[]>();
        var displays = new List<(long TraceId, int[] Letters)>();
        var displaySpans = new Dictionary<long, IReadOnlyList<SpannedLetter>>();
        foreach (var (traceId, letters) in traces)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // noise positions carry no letter
            var spans = SpannedLetters.OfTrace(letters);
            // A trace of noise only contributes nothing, so the support threshold counts only
            // traces that have letters.
            if (spans.Count == 0)
            {
                continue;
            }
            var candidate = spans.Select(item => item.Letter).ToArray();
            candidates.Add(settings.CollapseConsecutive ? SpannedLetters.Collapse(candidate) : candidate);
            var display = SpannedLetters.Collapse(spans);
            displays.Add((traceId, display.Select(item => item.Letter).ToArray()));
            // Dictionary.Add throws on a repeated trace id, so ids must be unique within a
            // partition.
            displaySpans.Add(traceId, display);
        }
        if (candidates.Count == 0)
        {
            return ([], 0);
        }
        var supportThreshold = SupportThresholdTraces(candidates.Count, settings.MinSupport);
        // contiguous patterns within the pattern length bounds, kept at the
        // support threshold in traces
        var minedAll = ContiguousPatternMiner.Mine(candidates,
            supportThreshold, settings.MinPatternLength, settings.MaxPatternLength, cancellationToken)
            .Where(pattern => pattern.Support >= supportThreshold)
            .ToList();
        // MinLength filters after mining, apart from the MinPatternLength given to the miner. An
        // unset MinLength keeps every pattern.
        var mined = minedAll.Where(pattern => settings.MinLength is not { } minLength
                || pattern.Sequence.Length >= minLength)
            .Select(pattern => pattern.Sequence).ToList();
        var minedPatternCount = minedAll.Count - mined.Count;
        // partition the collapsed traces into segments of the mined patterns
        var traceSegments = DayPartition.PartitionTraces(
            displays, mined, supportThreshold, cancellationToken).SegmentsByTrace;
        if (settings.FamilySimilarity is { } cut)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var families = OperationFamilies.Families(OperationFamilies.Masses(traceSegments), cut, cancellationToken);
            traceSegments = OperationFamilies.Merge(traceSegments, families);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The share divides by every trace of the partition, noise-only ones included, so it is
        // not the ratio behind the threshold. LocalIds here are per partition.
        return (OperationAssembly.FromPartition(traceSegments, displaySpans)
                .Select((operation, localId) => new Operation(
                    localId, null, operation.Sequence, operation.TraceIds.Count,
                    (double)operation.TraceIds.Count / Math.Max(traces.Count, 1),
                    operation.TraceIds, operation.RepetitionMax,
                    operation.RepetitionTotal, operation.WindowsByTrace, operation.VariantSequences))
                .ToList(),
            minedPatternCount);
    }
}
