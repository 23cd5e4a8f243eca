using WelveLia.Mining.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Per-trace completeness heuristic.
///
/// <para>Frames the data-quality problem on event tables as truncation on the
/// time axis: rather than test whether an individual trace is "complete"
/// (which is not well-defined without external reference), reason about how
/// typical the trace's first and last activities are as boundaries.</para>
///
/// <para><b>Method.</b> For each activity <c>a</c>, let <c>preceded(a)</c> be the
/// weighted fraction of its occurrences that have at least one preceding
/// event, and <c>followed(a)</c> the fraction that have at least one following
/// event. A trace whose first activity has <c>preceded ≥ StartThreshold</c>
/// most likely started mid-process and is left-truncated; a trace whose last
/// activity has <c>followed ≥ EndThreshold</c> most likely stopped early and
/// is right-censored. Traces flagged on both sides are reported as
/// <see cref="TraceCompletenessKind.BothEnds"/>; traces flagged on neither are
/// complete.</para>
///
/// <para>Activities with <c>preceded ≤ 1 − StartThreshold</c> are reported as
/// start candidates, those with <c>followed ≤ 1 − EndThreshold</c> as end
/// candidates.</para>
///
/// <para>Default thresholds are <c>StartThreshold = 0.8</c>, <c>EndThreshold = 0.8</c>.</para>
///
/// <para>The algorithm is deterministic: given the same input + options, it
/// returns the same per-trace labels and aggregate counts.</para>
/// </summary>
public sealed class CaseCompletenessAnalyzer
{
    /// <summary>
    /// Analyze traces and produce a <see cref="CompletenessReport"/>. Each
    /// trace counts equally (weight 1). For weighted input — e.g. event tables
    /// that have already been grouped by variant — use <see cref="AnalyzeWeighted"/>.
    /// </summary>
    public CompletenessReport Analyze(IReadOnlyList<EventTrace> traces, CaseCompletenessOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(traces);
        
        if (traces.Count == 0)
        {
            return CompletenessReport.Empty;
        }
        
        // These sentinels survive only if no trace has any event. They are then reported as a null
        // span rather than as MaxValue or MinValue.
        DateTime spanStart = DateTime.MaxValue;
        DateTime spanEnd = DateTime.MinValue;
        
        List<WeightedSequence> sequences = new(traces.Count);
        foreach (EventTrace trace in traces)
        {
            // OrderBy is a stable sort, so events with equal timestamps keep their input order,
            // and that order decides which activities count as first and last.
            var ordered = trace.Events.OrderBy(eventItem => eventItem.Timestamp).ToList();
            
            foreach (ActivityEvent eventItem in ordered)
            {
                if (eventItem.Timestamp < spanStart)
                {
                    spanStart = eventItem.Timestamp;
                }
                if (eventItem.Timestamp > spanEnd)
                {
                    spanEnd = eventItem.Timestamp;
                }
            }
            
            sequences.Add(new WeightedSequence(
                trace.CaseId,
                ordered.Select(eventItem => eventItem.ActivityName).ToList(),
                1));
        }

        return AnalyzeCore(sequences,
            spanStart == DateTime.MaxValue ? null : spanStart,
            spanEnd == DateTime.MinValue ? null : spanEnd,
            options);
    }

    /// <summary>
    /// Analyze weighted activity sequences directly — e.g. the output of
    /// variant identification, where each distinct activity sequence is
    /// produced once with a run count.
    /// </summary>
    public CompletenessReport AnalyzeWeighted(IReadOnlyList<WeightedSequence> sequences, CaseCompletenessOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(sequences);
        
        if (sequences.Count == 0)
        {
            return CompletenessReport.Empty;
        }
        
        // Weighted sequences carry no timestamps, so the report's time span is always null on this
        // path.
        return AnalyzeCore(sequences, null, null, options);
    }

    private static CompletenessReport AnalyzeCore(
        IReadOnlyList<WeightedSequence> sequences,
        DateTime? spanStart,
        DateTime? spanEnd,
        CaseCompletenessOptions? options)
    {
        // Without options, both thresholds are 0.8. A first activity then needs at least 80% of
        // its occurrences preceded to flag a trace, and at most 20% to be a start candidate.
        CaseCompletenessOptions opts = options ?? new CaseCompletenessOptions(0.8, 0.8);

        // Per-activity: `total[a]` is the activity's weighted number of
        // occurrences across all traces. `precededCount[a]` is the
        // number of times this activity appeared with at least one preceding
        // event (i.e. not in the first position). `followedCount[a]` is the
        // number of times it appeared with at least one following event (not
        // in the last position).
        var total = new Dictionary<string, int>();
        var precededCount = new Dictionary<string, int>();
        var followedCount = new Dictionary<string, int>();

        // Ratios are only requested for keys already in total. The zero check covers activities
        // seen only in weight-0 sequences, whose ratio is reported as 0.
        double PrecededRatio(string activity) =>
            total[activity] != 0
                ? (double)precededCount.GetValueOrDefault(activity) / total[activity]
                : 0.0;

        double FollowedRatio(string activity) =>
            total[activity] != 0
                ? (double)followedCount.GetValueOrDefault(activity) / total[activity]
                : 0.0;

        foreach (WeightedSequence sequence in sequences)
        {
            IReadOnlyList<string> acts = sequence.Activities;
            int weight = sequence.Weight;
            // A one-activity sequence adds to total but to neither counter. It therefore lowers
            // both ratios of that activity.
            for (int k = 0; k < acts.Count; k++)
            {
                string a = acts[k];
                total[a] = total.GetValueOrDefault(a) + weight;

                if (k > 0)
                {
                    // Adding the weight rather than 1 makes a variant with weight 5 count like
                    // five identical traces.
                    precededCount[a] = precededCount.GetValueOrDefault(a) + weight;
                }

                if (k < acts.Count - 1)
                {
                    followedCount[a] = followedCount.GetValueOrDefault(a) + weight;
                }
            }
        }

        // A start (end) candidate is an activity that is rarely preceded
        // (followed) by another event.
        List<string> startCandidates = total.Keys
            .Where(a => PrecededRatio(a) <= 1.0 - opts.StartThreshold)
            .OrderBy(activity => activity, StringComparer.Ordinal)
            .ToList();

        // The ordinal sort, as for start candidates, keeps the list independent of dictionary
        // order and culture.
        List<string> endCandidates = total.Keys
            .Where(a => FollowedRatio(a) <= 1.0 - opts.EndThreshold)
            .OrderBy(activity => activity, StringComparer.Ordinal)
            .ToList();

        var flags = new List<CaseCompleteness>(sequences.Count);
        int notTruncated = 0;
        int truncatedLeft = 0;
        int truncatedRight = 0;
        int truncatedBoth = 0;

        foreach (WeightedSequence sequence in sequences)
        {
            // An empty sequence has no first or last activity. It is labelled Complete with zero
            // scores and empty names, and its weight still counts as not truncated.
            if (sequence.Activities.Count == 0)
            {
                flags.Add(new CaseCompleteness(
                    sequence.Key,
                    TraceCompletenessKind.Complete,
                    0.0,
                    0.0,
                    string.Empty,
                    string.Empty));
                notTruncated += sequence.Weight;
                continue;
            }
            string first = sequence.Activities[0];
            string last = sequence.Activities[^1];
            // A first activity that is usually preceded suggests the trace
            // started mid-process; a last activity that is usually followed
            // suggests it stopped early.
            double leftScore = PrecededRatio(first);
            double rightScore = FollowedRatio(last);
            // If an activity occurs 10 times and is preceded in 9, its score is 0.9 ≥ 0.8, so any
            // trace starting with it is left-truncated. With a threshold of 0.5, a ratio of
            // exactly 0.5 both flags traces and makes the activity a start candidate.
            bool leftTruncated = leftScore >= opts.StartThreshold;
            bool rightCensored = rightScore >= opts.EndThreshold;

            // BothEnds takes precedence, so each sequence lands in exactly one counter below.
            TraceCompletenessKind kind =
                  leftTruncated && rightCensored ? TraceCompletenessKind.BothEnds
                : leftTruncated ? TraceCompletenessKind.LeftTruncated
                : rightCensored ? TraceCompletenessKind.RightCensored
                : TraceCompletenessKind.Complete;

            switch (kind)
            {
                case TraceCompletenessKind.BothEnds: truncatedBoth += sequence.Weight; break;
                case TraceCompletenessKind.LeftTruncated: truncatedLeft += sequence.Weight; break;
                case TraceCompletenessKind.RightCensored: truncatedRight += sequence.Weight; break;
                default: notTruncated += sequence.Weight; break;
            }

            flags.Add(new CaseCompleteness(
                sequence.Key,
                kind,
                leftScore,
                rightScore,
                first,
                last));
        }

        // This is the sum of weights, not the number of sequences, and it equals the weight total
        // of the input.
        int weightTotal = notTruncated + truncatedLeft + truncatedRight + truncatedBoth;
        return new CompletenessReport(
            spanStart,
            spanEnd,
            weightTotal,
            notTruncated,
            truncatedLeft,
            truncatedRight,
            truncatedBoth,
            startCandidates,
            endCandidates,
            flags);
    }
}
