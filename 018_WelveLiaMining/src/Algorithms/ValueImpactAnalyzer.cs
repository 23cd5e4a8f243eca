/*
 * Turns per-activity performance averages and event traces into ranked time-impact findings, plus
 * a flow-efficiency summary. Analyze first builds a name-to-average-sojourn map from the
 * performance result and one shared statistics table from the traces. It then feeds both to the
 * bottleneck and rework builders, concatenates their top findings and sums their hours. The hours
 * in each finding come from the performance averages. The trace gaps are used only to rank the
 * cases listed under each finding. Flow efficiency is computed from the performance result alone.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Finds impactful bottlenecks and rework from event traces.
/// The gap from an event to the next within one case is how long the activity kept the
/// case waiting before moving on (it approximates the step's sojourn time). Bottlenecks
/// compare each activity's average sojourn to the process's typical step; rework counts
/// activities executed more than once within a case. Every number is evidence-backed.
/// </summary>
public static class ValueImpactAnalyzer
{
    private const int TopFindingsPerCategory = 3;
    private const double MinImpactHours = 0.01;
    private const int MaxAffectedCases = 5;
    private const string CostModelTime = "time";

    public static ValueAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PerformanceAnalysisResult performance)
    {
        // Missing input of any kind yields the empty result rather than an exception.
        if (traces is null || traces.Count == 0 || performance is null)
            return ValueAnalysisResult.Empty;

        // If an activity name appears more than once in the performance list, only the first
        // entry's average sojourn is kept.
        Dictionary<string, double> sojournHoursByActivity = performance.ActivityPerformances
            .GroupBy(activity => activity.Activity)
            .ToDictionary(group => group.Key, group => group.First().AvgSojournTime.TotalHours);

        IReadOnlyDictionary<string, ActivityTraceStat> traceStats = BuildTraceStats(traces);

        List<ValueFinding> bottlenecks = BuildBottleneckFindings(traceStats, sojournHoursByActivity);
        List<ValueFinding> rework = BuildReworkFindings(traceStats, sojournHoursByActivity);
        // An activity can appear in both lists, and its hours are then added to the total once per
        // list.
        List<ValueFinding> findings = bottlenecks.Concat(rework).ToList();
        double totalImpactHours = findings.Sum(finding => finding.ImpactHours);
        FlowEfficiency flow = ComputeFlowEfficiency(performance);

        return new ValueAnalysisResult(findings, totalImpactHours) { Flow = flow };
    }

    /// <summary>
    /// Process-level flow efficiency = Σ processing / (Σ processing + Σ waiting), weighted
    /// by case count — the overall value‑added share. Activities
    /// without processing/waiting durations are excluded; if none qualify, Available = false.
    /// </summary>
    private static FlowEfficiency ComputeFlowEfficiency(PerformanceAnalysisResult performance)
    {
        // Entries that are null, lack either duration or have a zero count are dropped, so the
        // percentages never mix measured and unmeasured activities.
        List<ActivityPerformance> measurable = performance.ActivityPerformances
            .Where(activity => activity is not null
                               && activity.AvgProcessingTime is not null
                               && activity.AvgWaitingTime is not null
                               && activity.Count > 0)
            .ToList();

        if (measurable.Count == 0)
            return new FlowEfficiency(false, 0, 0, 0, Array.Empty<ActivityFlowEfficiency>());

        // Averages are multiplied by count to weight each activity by its executions. For example,
        // 0.5 h processing and 1.5 h waiting over 4 executions give 2 h and 6 h, which is 25%.
        double totalProcessingHours = measurable.Sum(activity =>
            activity.AvgProcessingTime!.Value.TotalHours * activity.Count);
        double totalWaitingHours = measurable.Sum(activity =>
            activity.AvgWaitingTime!.Value.TotalHours * activity.Count);
        double totalHours = totalProcessingHours + totalWaitingHours;
        // A zero total, when all durations are zero, reports 0% instead of dividing by zero.
        double overallPercent = totalHours > 0 ? totalProcessingHours / totalHours * 100.0 : 0.0;

        List<ActivityFlowEfficiency> breakdown = measurable
            .Select(activity =>
            {
                double processing = activity.AvgProcessingTime!.Value.TotalHours * activity.Count;
                double waiting = activity.AvgWaitingTime!.Value.TotalHours * activity.Count;
                double total = processing + waiting;
                double percent = total > 0 ? processing / total * 100.0 : 0.0;
                return new ActivityFlowEfficiency(activity.Activity, percent, processing, waiting);
            })
            .OrderBy(activity => activity.EfficiencyPercent)
            .ToList();

        return new FlowEfficiency(true, overallPercent, totalProcessingHours, totalWaitingHours, breakdown);
    }

    private static IReadOnlyDictionary<string, ActivityTraceStat> BuildTraceStats(IReadOnlyList<EventTrace> traces)
    {
        var stats = new Dictionary<string, ActivityTraceStat>();

        ActivityTraceStat GetOrAdd(string activity)
        {
            if (!stats.TryGetValue(activity, out ActivityTraceStat? stat))
            {
                stat = new ActivityTraceStat();
                stats[activity] = stat;
            }
            return stat;
        }

        foreach (EventTrace trace in traces)
        {
            // Sorting by timestamp defines the successor of each event. OrderBy is stable, so
            // events with equal timestamps keep their input order.
            var ordered = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            var occurrences = new Dictionary<string, int>();

            for (int index = 0; index < ordered.Count; index++)
            {
                string activity = ordered[index].ActivityName;
                // Every event is counted, including the last, which has no gap.
                occurrences[activity] = occurrences.GetValueOrDefault(activity) + 1;

                // The final event has no successor, so it contributes no sojourn time.
                if (index + 1 < ordered.Count)
                {
                    double gapHours = (ordered[index + 1].Timestamp - ordered[index].Timestamp).TotalHours;
                    // Zero gaps from equal timestamps are skipped, so such activities can have
                    // occurrences but no per-case sojourn entry.
                    if (gapHours > 0)
                    {
                        ActivityTraceStat stat = GetOrAdd(activity);
                        // Repeated executions within one case add up into a single per-case value.
                        stat.SojournHoursByCase[trace.CaseId] =
                            stat.SojournHoursByCase.GetValueOrDefault(trace.CaseId) + gapHours;
                    }
                }
            }

            // This runs once per trace after all of its events are seen, so DistinctCases grows by
            // one per trace containing the activity.
            foreach ((string activity, int count) in occurrences)
            {
                ActivityTraceStat stat = GetOrAdd(activity);
                stat.Occurrences += count;
                stat.DistinctCases += 1;

                // For example, A, B, A, A gives A a count of 3, which means 2 extra executions and
                // 1 rework case.
                if (count > 1)
                {
                    stat.ReworkExtraExecutions += count - 1;
                    stat.ReworkCases += 1;
                    stat.ReworkExtraByCase[trace.CaseId] = count - 1;
                }
            }
        }

        return stats;
    }

    private static IReadOnlyList<ValueAffectedCase> TopAffectedCases(
        IReadOnlyDictionary<string, double> hoursByCase)
    {
        // Keeps the five largest per-case values, rounded to one decimal.
        return hoursByCase
            .OrderByDescending(pair => pair.Value)
            .Take(MaxAffectedCases)
            .Select(pair => new ValueAffectedCase(pair.Key, Round(pair.Value)))
            .ToList();
    }

    private static List<ValueFinding> BuildBottleneckFindings(
        IReadOnlyDictionary<string, ActivityTraceStat> traceStats,
        IReadOnlyDictionary<string, double> sojournHoursByActivity)
    {
        // The median needs at least two positive averages to count as a typical step.
        List<double> sortedSojourns = sojournHoursByActivity.Values.Where(hours => hours > 0).OrderBy(hours => hours).ToList();
        if (sortedSojourns.Count < 2)
            return new List<ValueFinding>();

        // For example, sorted values [1, 2, 4, 10] give a median of 3 h.
        double modelHours = Median(sortedSojourns);
        if (modelHours <= 0)
            return new List<ValueFinding>();

        var candidates = new List<ValueFinding>();
        foreach ((string activity, ActivityTraceStat stat) in traceStats)
        {
            // Only activities present in both the traces and the performance map are scored.
            if (!sojournHoursByActivity.TryGetValue(activity, out double avgSojourn) || avgSojourn <= 0)
                continue;

            double excessPerExecution = avgSojourn - modelHours;
            if (excessPerExecution <= 0)
                continue;

            // For example, an average of 5 h against a 3 h median over 10 occurrences gives 2 h ×
            // 10 = 20 h.
            double impactHours = excessPerExecution * stat.Occurrences;
            if (impactHours < MinImpactHours)
                continue;

            candidates.Add(new ValueFinding(
                "bottleneck-impact",
                $"«{activity}» — узкое место: ~{Round(impactHours)} ч сверх типичного шага",
                activity,
                impactHours,
                stat.DistinctCases,
                CostModelTime,
                new List<ValueEvidenceItem>
                {
                    new("Среднее время шага", $"{Round(avgSojourn)} ч"),
                    new("Типичное время шага (медиана)", $"{Round(modelHours)} ч"),
                    new("Превышение на вхождение", $"{Round(excessPerExecution)} ч"),
                    new("Вхождений", stat.Occurrences.ToString()),
                    new("Затронуто кейсов", stat.DistinctCases.ToString())
                })
            { AffectedCases = TopAffectedCases(stat.SojournHoursByCase) });
        }

        // Only the three largest impacts are kept. Ties keep the order in which they were added.
        return candidates.OrderByDescending(finding => finding.ImpactHours).Take(TopFindingsPerCategory).ToList();
    }

    private static List<ValueFinding> BuildReworkFindings(
        IReadOnlyDictionary<string, ActivityTraceStat> traceStats,
        IReadOnlyDictionary<string, double> sojournHoursByActivity)
    {
        var candidates = new List<ValueFinding>();
        foreach ((string activity, ActivityTraceStat stat) in traceStats)
        {
            // Activities that never repeat within a case, or that have no positive average
            // sojourn, produce no rework finding.
            if (stat.ReworkExtraExecutions <= 0 ||
                !sojournHoursByActivity.TryGetValue(activity, out double avgSojourn) ||
                avgSojourn <= 0)
                continue;

            // Each extra execution is costed at the activity's average sojourn. For example, 4
            // extras × 2.5 h = 10 h.
            double impactHours = stat.ReworkExtraExecutions * avgSojourn;
            if (impactHours < MinImpactHours)
                continue;

            candidates.Add(new ValueFinding(
                "rework-waste",
                $"«{activity}» — повторы: ~{Round(impactHours)} ч на доработках",
                activity,
                impactHours,
                stat.ReworkCases,
                CostModelTime,
                new List<ValueEvidenceItem>
                {
                    new("Лишних исполнений (повторы)", stat.ReworkExtraExecutions.ToString()),
                    new("Среднее время шага", $"{Round(avgSojourn)} ч"),
                    new("Кейсов с повтором", stat.ReworkCases.ToString())
                })
            {
                // Per-case hours use the same costing: that case's extra executions times the
                // average sojourn.
                AffectedCases = TopAffectedCases(
                    stat.ReworkExtraByCase.ToDictionary(pair => pair.Key, pair => pair.Value * avgSojourn))
            });
        }

        return candidates.OrderByDescending(finding => finding.ImpactHours).Take(TopFindingsPerCategory).ToList();
    }

    /// <summary>
    /// Expects input already sorted ascending. An empty list returns 0.
    /// </summary>
    private static double Median(IReadOnlyList<double> sortedAscending)
    {
        int count = sortedAscending.Count;
        if (count == 0)
            return 0;

        int middle = count / 2;
        return count % 2 == 1
            ? sortedAscending[middle]
            : (sortedAscending[middle - 1] + sortedAscending[middle]) / 2.0;
    }

    /// <summary>
    /// Math.Round with two arguments rounds midpoints to even, so 0.25 becomes 0.2.
    /// </summary>
    private static double Round(double hours) => Math.Round(hours, 1);

    /// <summary>Aggregated per-trace activity statistics (shared by the findings).</summary>
    private sealed class ActivityTraceStat
    {
        /// <summary>
        /// Total executions across all traces, not the number of cases.
        /// </summary>
        public int Occurrences { get; set; }
        public int DistinctCases { get; set; }
        /// <summary>
        /// Sum of (count − 1) over cases where the activity ran more than once.
        /// </summary>
        public int ReworkExtraExecutions { get; set; }
        public int ReworkCases { get; set; }

        /// <summary>Sojourn hours (gap to the next event) attributed to each case, per activity.</summary>
        public Dictionary<string, double> SojournHoursByCase { get; } = new();

        /// <summary>Excess repeat executions (occurrences − 1) per case, per activity.</summary>
        public Dictionary<string, int> ReworkExtraByCase { get; } = new();
    }
}
