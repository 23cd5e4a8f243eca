using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Overlays cycle, conformance, root-cause, bottleneck and rework annotations
/// onto a copy of the process-wide DFG and returns it, leaving the cached
/// <c>mining.dfg</c> untouched.
/// Detected cycles, grounded in the traces, are stored at
/// <c>mining.dfg.cycles</c>.
/// Bottleneck and rework scores are normalized to [0, 1] so the color scale
/// has one comparable domain.
/// Publishes the enriched DFG at <c>mining.dfg.enriched</c>.
/// </summary>
public sealed class DfgEnrichmentService : IDfgEnrichmentService
{
    /// <summary>
    /// Share of a node's outgoing edge frequency that must reach an End node for it to count as a
    /// sink.
    /// </summary>
    private const double SinkDominanceThreshold = 0.5;
    /// <summary>
    /// Case-insensitive; deviation types not listed here are skipped.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ConformanceElementStatus> DeviationTypeMap =
        new Dictionary<string, ConformanceElementStatus>(StringComparer.OrdinalIgnoreCase)
        {
            ["missing"] = ConformanceElementStatus.Skip,
            ["unexpected"] = ConformanceElementStatus.Extra,
            ["order-violation"] = ConformanceElementStatus.OrderViolation,
        };

    public DirectlyFollowsGraph Enrich(DiscoveryContext context)
    {
        // Page navigation or repeat invocation returns existing enrichment
        // without re-running the pipeline.
        DirectlyFollowsGraph? cached = context.Get<DirectlyFollowsGraph>("mining.dfg.enriched");
        // As long as this key holds a graph, later changes to deviations, root causes or traces do
        // not reach the result, and cycles are not recomputed.
        if (cached is not null)
        {
            return cached;
        }

        DirectlyFollowsGraph? baseDfg = context.Get<DirectlyFollowsGraph>("mining.dfg");
        if (baseDfg is null)
        {
            // Enrichment requires the mined DFG; the other inputs are optional.
            throw new InvalidOperationException(
                $"Context {context.Id} does not contain a base DFG (ContextKeys.Dfg).");
        }

        // Null means conformance or RCA absent; per-element facets fall to
        // zero/null so the pipeline still runs on mining alone.
        IReadOnlyList<ConformanceDeviation>? deviations =
            context.Get<IReadOnlyList<ConformanceDeviation>>("conformance.deviations");
        IReadOnlyList<RootCause>? rootCauses =
            context.Get<IReadOnlyList<RootCause>>("rca.rootCauses");
        IReadOnlyList<EventTrace>? traces =
            context.Get<IReadOnlyList<EventTrace>>("mining.traces");

        IReadOnlyList<Cycle> cycles = ComputeCycles(baseDfg, traces);
        context.Set("mining.dfg.cycles", cycles);

        Dictionary<(string Source, string Target), EdgeCycleInfo> edgeCycleIndex = BuildEdgeCycleIndex(cycles);
        Dictionary<string, ConformanceElementStatus> nodeConformance = BuildNodeConformanceMap(deviations);
        Dictionary<string, (double Rank, string? ClusterId)> nodeRca = BuildNodeRcaMap(rootCauses);
        Dictionary<string, double> bottleneckScores = ComputeBottleneckScores(baseDfg.Nodes, baseDfg.Edges);
        Dictionary<string, double> reworkScores = ComputeReworkScores(baseDfg.Nodes, traces);

        List<DfgEdge> enrichedEdges = [.. baseDfg.Edges.Select(edge => {
            var key = (edge.Source, edge.Target);
            // Edges on no cycle get kind None and a null id.
            EdgeCycleInfo info = edgeCycleIndex.TryGetValue(key, out EdgeCycleInfo? existing)
                ? existing
                : new EdgeCycleInfo(CycleKind.None, null);
            return edge with { CycleKind = info.Kind, CycleId = info.Id };
        })];

        List<DfgNode> enrichedNodes = [.. baseDfg.Nodes.Select(node => {
            double bottleneck = bottleneckScores.GetValueOrDefault(node.ActivityName);
            double rework = reworkScores.GetValueOrDefault(node.ActivityName);
            (double RcaRank, string? RcaClusterId)? rca = nodeRca.TryGetValue(node.ActivityName, out (double Rank, string? ClusterId) nodeEntry) ? nodeEntry : null;
            var current = node with
            {
                BottleneckScore = bottleneck,
                ReworkScore = rework,
                RcaRank = rca?.RcaRank,
                RcaClusterId = rca?.RcaClusterId,
            };

            // Nodes without a deviation get the enum's default value.
            current = current with { Conformance = nodeConformance.GetValueOrDefault(node.ActivityName) };
            return current;
        })];

        // A record copy with new lists; the base graph stays as cached.
        DirectlyFollowsGraph enriched = baseDfg with { Nodes = enrichedNodes, Edges = enrichedEdges };
        context.Set("mining.dfg.enriched", enriched);
        return enriched;
    }

    /// <summary>
    /// Detects cycles on the DFG and grounds each in the traces. Detection is
    /// syntactic on the DFG alone, so evidence comes from the traces: a
    /// single-activity cycle is corroborated by traces where that activity
    /// repeats (2+ occurrences in one case), any other cycle by traces that
    /// contain all of its members. All remaining traces form the baseline.
    /// <c>CaseCoveragePercent</c> is the corroborating share of all traces.
    /// <c>AvgExtraDuration</c> is the mean case-duration difference between the
    /// corroborating and the baseline cohort, floored at zero, and zero when
    /// either cohort is empty. Cohorts are precomputed as activity bitmasks over
    /// the full trace set, so each cycle accumulates over distinct masks instead
    /// of re-enumerating every case.
    /// Without traces the detected cycles are returned as they are.
    /// </summary>
    private static IReadOnlyList<Cycle> ComputeCycles(
        DirectlyFollowsGraph graph,
        IReadOnlyList<EventTrace>? traces)
    {
        IReadOnlyList<Cycle> cycles = CycleDetector.Detect(graph, CancellationToken.None);
        if (cycles.Count == 0)
        {
            return cycles;
        }

        if (traces is null || traces.Count == 0)
        {
            return cycles;
        }

        // Precompute each trace's containment and repetition facts as bitmasks
        // over the cycle activities plus its duration, grouped by distinct masks,
        // so each cycle accumulates over those groups instead of re-enumerating
        // every case.
        CycleTraceCohorts cohorts = CycleTraceCohorts.Build(cycles, traces);
        int totalTraces = traces.Count;
        var enrichedCycles = new List<Cycle>(cycles.Count);

        foreach (Cycle cycle in cycles)
        {
            (int corroboratingCases, double corroboratingMs, int baselineCases, double baselineMs) =
                cohorts.Accumulate(cycle);

            // Example: 30 corroborating cases out of 120 give 25.
            double coverage = totalTraces > 0 ? corroboratingCases / (double)totalTraces * 100d : 0d;
            TimeSpan extra;
            // True when every trace corroborates; extra duration is then reported as zero.
            bool baselineMissing = baselineCases == 0;
            if (baselineMissing || corroboratingCases == 0)
            {
                extra = TimeSpan.Zero;
            }
            else
            {
                double meanCorroborating = corroboratingMs / corroboratingCases;
                double meanBaseline = baselineMs / baselineCases;
                // Example: corroborating mean 5 h and baseline mean 3 h give 2 h. When cycle cases
                // are faster, the result is floored to zero rather than negative.
                extra = TimeSpan.FromMilliseconds(Math.Max(0d, meanCorroborating - meanBaseline));
            }

            enrichedCycles.Add(cycle with
            {
                CaseCoveragePercent = coverage,
                AvgExtraDuration = extra,
                BaselineMissing = baselineMissing,
            });
        }

        return enrichedCycles;
    }

    /// <summary>
    /// Per-trace cohort table for cycle grounding: distinct containment and
    /// repetition masks over a compact bit alphabet (activities appearing in some
    /// cycle) with case-count and duration sums, so each cycle accumulates in
    /// O(distinct masks) independent of case size.
    /// </summary>
    private sealed class CycleTraceCohorts
    {
        private readonly record struct CohortStats(int Count, double TotalMilliseconds);

        private readonly Dictionary<string, int> _bitByActivity;
        private readonly int _maskWords;
        private readonly Dictionary<MaskKey, CohortStats> _cohorts;

        private CycleTraceCohorts(
            Dictionary<string, int> bitByActivity,
            int maskWords,
            Dictionary<MaskKey, CohortStats> cohorts)
        {
            _bitByActivity = bitByActivity;
            _maskWords = maskWords;
            _cohorts = cohorts;
        }

        private sealed class MaskKey : IEquatable<MaskKey>
        {
            public MaskKey(ulong[] contains, ulong[] repeats)
            {
                Contains = contains;
                Repeats = repeats;
            }

            public ulong[] Contains { get; }

            public ulong[] Repeats { get; }

            public bool Equals(MaskKey? other) =>
                other is not null &&
                ((ReadOnlySpan<ulong>)Contains).SequenceEqual(other.Contains) &&
                ((ReadOnlySpan<ulong>)Repeats).SequenceEqual(other.Repeats);

            public override bool Equals(object? obj) =>
                obj is MaskKey other && Equals(other);

            public override int GetHashCode()
            {
                var hash = new HashCode();
                foreach (ulong word in Contains)
                {
                    hash.Add(word);
                }

                foreach (ulong word in Repeats)
                {
                    hash.Add(word);
                }

                return hash.ToHashCode();
            }
        }

        public static CycleTraceCohorts Build(
            IReadOnlyList<Cycle> cycles,
            IReadOnlyList<EventTrace> traces)
        {
            // Bits are assigned in first-seen order; an activity shared by several cycles gets one
            // bit.
            var bits = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Cycle cycle in cycles)
            {
                foreach (string id in cycle.NodeIds)
                {
                    if (!bits.ContainsKey(id))
                    {
                        bits[id] = bits.Count;
                    }
                }
            }

            // At least one word even with no cycle activities; 64 activities fit in 1 word, 65
            // need 2.
            int words = Math.Max(1, (bits.Count + 63) / 64);
            var masks = new Dictionary<MaskKey, CohortStats>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (EventTrace trace in traces)
            {
                var contains = new ulong[words];
                var repeats = new ulong[words];
                // Reused across traces but cleared here so occurrences are counted per case, not
                // across the log.
                counts.Clear();
                foreach (ActivityEvent evt in trace.Events)
                {
                    // Activities outside every cycle leave the masks alone, but the trace still
                    // counts and its full duration is still used.
                    if (!bits.TryGetValue(evt.ActivityName, out int bit))
                    {
                        continue;
                    }

                    int occurrences = counts.GetValueOrDefault(evt.ActivityName) + 1;
                    counts[evt.ActivityName] = occurrences;
                    // Word index is bit / 64 and position is bit % 64; bit 70 sets bit 6 of word
                    // 1.
                    contains[bit >> 6] |= 1UL << (bit & 63);
                    if (occurrences >= 2)
                    {
                        repeats[bit >> 6] |= 1UL << (bit & 63);
                    }
                }

                // Keys compare by array contents, so traces with identical masks merge into one
                // cohort. The arrays must not change after insertion because the hash is computed
                // from them; fresh arrays are allocated per trace for that reason.
                var key = new MaskKey(contains, repeats);
                double durationMs = ComputeTraceDuration(trace).TotalMilliseconds;
                masks[key] = masks.TryGetValue(key, out CohortStats existing)
                    ? new CohortStats(existing.Count + 1, existing.TotalMilliseconds + durationMs)
                    : new CohortStats(1, durationMs);
            }

            return new CycleTraceCohorts(bits, words, masks);
        }

        public (int CorroboratingCases, double CorroboratingMs, int BaselineCases, double BaselineMs) Accumulate(Cycle cycle)
        {
            var mask = new ulong[_maskWords];
            foreach (string id in cycle.NodeIds)
            {
                // The indexer throws for an unknown activity, so the cycle must come from the list
                // passed to Build, which registered every member.
                int bit = _bitByActivity[id];
                mask[bit >> 6] |= 1UL << (bit & 63);
            }

            // A single-member cycle is corroborated only through the repeats mask, which flags a
            // second occurrence anywhere in the case, not only back to back. Larger cycles need
            // every member present, in any order and at any distance.
            bool adjacentRepeat = cycle.NodeIds.Count == 1;
            int corroborating = 0;
            double corroboratingMs = 0;
            int baseline = 0;
            double baselineMs = 0;
            // Each mask group lands in exactly one cohort, so corroborating plus baseline always
            // equals the trace count.
            foreach ((MaskKey key, CohortStats stats) in _cohorts)
            {
                bool corroborated = adjacentRepeat
                    ? ContainsAll(key.Repeats, mask)
                    : ContainsAll(key.Contains, mask);
                if (corroborated)
                {
                    corroborating += stats.Count;
                    corroboratingMs += stats.TotalMilliseconds;
                }
                else
                {
                    baseline += stats.Count;
                    baselineMs += stats.TotalMilliseconds;
                }
            }

            return (corroborating, corroboratingMs, baseline, baselineMs);
        }

        private static bool ContainsAll(ulong[] mask, ulong[] required)
        {
            for (int i = 0; i < required.Length; i++)
            {
                if ((mask[i] & required[i]) != required[i])
                {
                    return false;
                }
            }

            return true;
        }
    }

    private static TimeSpan ComputeTraceDuration(EventTrace trace)
    {
        if (trace.Events.Count < 2)
        {
            return TimeSpan.Zero;
        }

        // Uses list order rather than min/max timestamps, so events are expected in time order.
        // Traces with fewer than two events count as zero-length cases.
        return trace.Events[^1].Timestamp - trace.Events[0].Timestamp;
    }

    private sealed record EdgeCycleInfo(CycleKind Kind, int? Id);

    /// <summary>
    /// One edge can sit inside several cycles, so the map keeps the closest
    /// one: a self-loop claims its single node pair, otherwise a cycle with
    /// fewer members replaces an entry whose kind implies more members.
    /// </summary>
    private static Dictionary<(string Source, string Target), EdgeCycleInfo> BuildEdgeCycleIndex(IReadOnlyList<Cycle> cycles)
    {
        var index = new Dictionary<(string, string), EdgeCycleInfo>();
        foreach (Cycle cycle in cycles)
        {
            if (cycle.NodeIds.Count == 1)
            {
                string id = cycle.NodeIds[0];
                // Overwrites without comparison, so a later single-member cycle on the same node
                // replaces an earlier one.
                index[(id, id)] = new EdgeCycleInfo(cycle.Kind, cycle.Id);
                continue;
            }

            for (int i = 0; i < cycle.NodeIds.Count; i++)
            {
                string from = cycle.NodeIds[i];
                // Wraps from the last member back to the first; [A, B, C] yields A→B, B→C and C→A.
                string to = cycle.NodeIds[(i + 1) % cycle.NodeIds.Count];
                var key = (from, to);
                // Compares this cycle's real size with the size implied by the stored kind. The
                // strict less-than means ties keep the cycle seen first. An entry whose kind is
                // outside the mapping implies int.MaxValue, so any later cycle replaces it.
                if (!index.TryGetValue(key, out EdgeCycleInfo? existing) ||
                    cycle.NodeIds.Count < CountForCycle(existing.Kind))
                {
                    index[key] = new EdgeCycleInfo(cycle.Kind, cycle.Id);
                }
            }
        }

        return index;
    }

    /// <summary>
    /// Member count implied by a cycle kind, used so that a shorter cycle
    /// claims an edge it shares with a longer one.
    /// </summary>
    private static int CountForCycle(CycleKind kind)
        => kind switch
        {
            CycleKind.SelfLoop => 1,
            CycleKind.ShortLoop => 2,
            CycleKind.LongLoop => 3,
            _ => int.MaxValue,
        };

    private static Dictionary<string, ConformanceElementStatus> BuildNodeConformanceMap(
        IReadOnlyList<ConformanceDeviation>? deviations)
    {
        var map = new Dictionary<string, ConformanceElementStatus>(StringComparer.Ordinal);
        if (deviations is null)
        {
            return map;
        }

        foreach (ConformanceDeviation deviation in deviations)
        {
            if (!DeviationTypeMap.TryGetValue(deviation.DeviationType, out ConformanceElementStatus status))
            {
                continue;
            }

            // Missing deviations point at the expected activity, since the actual one is absent.
            // Other kinds point at the activity that occurred.
            string? target = status == ConformanceElementStatus.Skip
                ? deviation.ExpectedActivity
                : deviation.ActualActivity;

            if (string.IsNullOrEmpty(target))
            {
                continue;
            }

            // The first deviation listed for an activity decides its status; later ones are
            // ignored.
            if (!map.ContainsKey(target))
            {
                map[target] = status;
            }
        }

        return map;
    }

    private static Dictionary<string, (double Rank, string? ClusterId)> BuildNodeRcaMap(IReadOnlyList<RootCause>? rootCauses)
    {
        var map = new Dictionary<string, (double Rank, string? ClusterId)>(StringComparer.Ordinal);
        if (rootCauses is null)
        {
            return map;
        }

        // Ranks are assigned after filtering, so they run 1..n over root causes that name an
        // activity, with the highest confidence as 1. The stable sort keeps input order for equal
        // confidence.
        IEnumerable<(RootCause RootCause, double Rank)> ranked = rootCauses
            .Where(rootCause => !string.IsNullOrEmpty(rootCause.RelatedActivity))
            .OrderByDescending(rootCause => rootCause.Confidence)
            .Select((rootCause, index) => (RootCause: rootCause, Rank: index + 1d));

        foreach ((RootCause rootCause, double rank) in ranked.ToList())
        {
            string activity = rootCause.RelatedActivity!;
            // An activity named by several root causes keeps its best (lowest) rank.
            if (!map.ContainsKey(activity))
            {
                map[activity] = (rank, rootCause.Category);
            }
        }

        return map;
    }

    private static Dictionary<string, double> ComputeBottleneckScores(
        IReadOnlyList<DfgNode> nodes,
        IReadOnlyList<DfgEdge> edges)
    {
        var scores = new Dictionary<string, double>(nodes.Count, StringComparer.Ordinal);
        foreach (DfgNode node in nodes)
        {
            // Every node starts at zero so excluded nodes still get an explicit score.
            scores[node.ActivityName] = 0;
        }

        if (nodes.Count == 0)
        {
            return scores;
        }

        // Start/end bars and sink-dominant activities are lifecycle bookends,
        // not process work; they keep a score of zero and are excluded from the
        // normalization domain so a heavy terminal dominates neither the min nor
        // the max and never wins the gradient.
        HashSet<string> sinkNames = ComputeSinkNodeNames(nodes, edges);
        List<DfgNode> participating = [.. nodes.Where(node => !node.IsStart && !node.IsEnd && !sinkNames.Contains(node.ActivityName))];
        if (participating.Count == 0)
        {
            return scores;
        }

        double[] durations = [.. participating.Select(node => node.MedianDuration.TotalMilliseconds)];
        double minimum = durations.Min();
        // When all participating medians are equal, there is no gradient and every score stays
        // zero.
        double range = durations.Max() - minimum;
        if (range <= 0)
        {
            return scores;
        }

        foreach (DfgNode node in participating)
        {
            // Example: medians of 2, 5 and 8 minutes give 0, 0.5 and 1.
            scores[node.ActivityName] = Math.Clamp(
                (node.MedianDuration.TotalMilliseconds - minimum) / range,
                0,
                1);
        }

        return scores;
    }

    /// <summary>
    /// Names of nodes whose outgoing traffic flows mostly into an End node:
    /// at least <see cref="SinkDominanceThreshold"/> of their outgoing edge
    /// frequency targets an End. Builds one End-name set and per-source total
    /// and to-End frequency maps in a single edge pass, so the caller checks
    /// membership instead of re-scanning every edge per node.
    /// </summary>
    private static HashSet<string> ComputeSinkNodeNames(IReadOnlyList<DfgNode> nodes, IReadOnlyList<DfgEdge> edges)
    {
        HashSet<string> endNames = [.. nodes.Where(node => node.IsEnd).Select(node => node.ActivityName)];

        if (endNames.Count == 0)
        {
            return [];
        }

        var totals = new Dictionary<string, long>(StringComparer.Ordinal);
        var toEnd = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (DfgEdge edge in edges)
        {
            totals[edge.Source] = totals.GetValueOrDefault(edge.Source) + edge.Frequency;
            if (endNames.Contains(edge.Target))
            {
                toEnd[edge.Source] = toEnd.GetValueOrDefault(edge.Source) + edge.Frequency;
            }
        }

        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach ((string source, long total) in totals)
        {
            // Example: 30 of 50 outgoing cases to an End give 0.6, which counts as a sink; exactly
            // half also counts. Nodes with no outgoing edges never appear in totals and so are
            // never sinks.
            if (total > 0 && (double)toEnd.GetValueOrDefault(source) / total >= SinkDominanceThreshold)
            {
                result.Add(source);
            }
        }

        return result;
    }

    /// <summary>
    /// Per-activity repetition score over the traces: the mean number of
    /// occurrences per case containing the activity, above the expected one
    /// occurrence (floored at 0), normalized to [0, 1] by the highest value
    /// across all activities so the shared color gradient has one comparable
    /// domain. Without traces every activity scores zero.
    /// </summary>
    private static Dictionary<string, double> ComputeReworkScores(
        IReadOnlyList<DfgNode> nodes,
        IReadOnlyList<EventTrace>? traces)
    {
        var scores = new Dictionary<string, double>(nodes.Count, StringComparer.Ordinal);
        if (nodes.Count == 0)
        {
            return scores;
        }

        if (traces is null || traces.Count == 0)
        {
            foreach (DfgNode node in nodes)
            {
                scores[node.ActivityName] = 0;
            }

            return scores;
        }

        var occurrences = new Dictionary<string, long>(StringComparer.Ordinal);
        var cases = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (EventTrace trace in traces)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ActivityEvent evt in trace.Events)
            {
                counts[evt.ActivityName] = counts.GetValueOrDefault(evt.ActivityName) + 1;
            }

            foreach ((string name, int count) in counts)
            {
                occurrences[name] = occurrences.GetValueOrDefault(name) + count;
                // Counts cases containing the activity, once per case regardless of repeats.
                cases[name] = cases.GetValueOrDefault(name) + 1;
            }
        }

        var raw = new Dictionary<string, double>(nodes.Count, StringComparer.Ordinal);
        double max = 0;
        foreach (DfgNode node in nodes)
        {
            // Activities absent from every trace score zero. Trace activities without a matching
            // node are ignored; names match ordinally.
            int caseCount = cases.GetValueOrDefault(node.ActivityName, 0);
            // Expected once per case: excess = mean occurrences per case above 1,
            // floored so occurrence-light activities contribute nothing.
            double value = caseCount > 0
                ? Math.Max(0, occurrences[node.ActivityName] / (double)caseCount - 1)
                : 0;
            raw[node.ActivityName] = value;
            if (value > max)
            {
                max = value;
            }
        }

        foreach (DfgNode node in nodes)
        {
            // When no activity repeats, max stays zero and every score is zero, avoiding division
            // by zero.
            scores[node.ActivityName] = max > 0 ? Math.Clamp(raw[node.ActivityName] / max, 0, 1) : 0;
        }

        return scores;
    }
}
