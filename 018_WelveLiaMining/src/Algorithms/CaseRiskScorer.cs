/*
 * Scores running cases against a reference of completed ones. Score builds one ReferenceModel from
 * the completed traces, then sends each running case with events to ScoreCase. ScoreCase chooses
 * samples for the current activity, or for the whole process, and derives remaining time,
 * predicted total and a risk score. BuildEvidence then turns those numbers into Russian-labelled
 * explanation lines. Optional per-case dictionaries can replace the remaining-time estimate, the
 * breach probability and the risk factors. The results are sorted by risk, then by elapsed time,
 * then by case id.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Live-case Value Engine: for running cases estimates remaining time from a
/// completed-case reference, an urgency score and a ready-to-show explanation.
///
/// The remaining-time baseline is taken from the activity the case is currently in,
/// with a fallback to the whole process for activities that have no reference data.
/// Urgency is measured against what comparable completed cases needed.
/// </summary>
public static class CaseRiskScorer
{
    /// <summary>
    /// RemainingByActivity holds, for each activity name, the hours from every occurrence of that
    /// activity to its case's last event. TotalsThroughActivity holds the full duration of each
    /// case that contained the activity, added once per case. The All lists pool the same values
    /// across every activity.
    /// </summary>
    private sealed record ReferenceModel(
        IReadOnlyDictionary<string, List<double>> RemainingByActivity,
        IReadOnlyDictionary<string, List<double>> TotalsThroughActivity,
        IReadOnlyList<double> AllRemaining,
        IReadOnlyList<double> AllTotals);

    /// <summary>
    /// Level compares the unrounded score with these bounds: 0.66 and above is high, 0.33 and above
    /// is medium, and anything lower is low. For example, 0.5 gives medium.
    /// </summary>
    private const double HighThreshold = 0.66;
    private const double MediumThreshold = 0.33;

    public static CaseRiskResult Score(
        IReadOnlyList<EventTrace> referenceTraces,
        IReadOnlyList<EventTrace> runningCases,
        DateTime asOfUtc,
        double? slaHours,
        IReadOnlyDictionary<string, double>? remainingOverrideByCaseId = null,
        IReadOnlyDictionary<string, double>? breachProbabilityOverrideByCaseId = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? riskFactorsByCaseId = null)
    {
        // A null or empty set of running cases returns Empty before any reference model is built.
        if (runningCases is null || runningCases.Count == 0)
        {
            return CaseRiskResult.Empty;
        }

        // A null reference list counts as empty, so every sample list is empty and Percentile and
        // Fraction fall back to 0.
        var model = BuildReferenceModel(referenceTraces ?? Array.Empty<EventTrace>());
        var cases = new List<CaseRisk>();

        foreach (var trace in runningCases)
        {
            // Cases with no events are left out of the result entirely.
            if (trace.Events.Count == 0)
            {
                continue;
            }

            // An override is picked up only when its dictionary exists and holds this case id.
            // ScoreCase still ignores a negative remaining value.
            var mlRemaining = remainingOverrideByCaseId is not null && remainingOverrideByCaseId.TryGetValue(trace.CaseId, out var explicitRemaining)
                ? explicitRemaining
                : (double?)null;
            var mlBreach = breachProbabilityOverrideByCaseId is not null && breachProbabilityOverrideByCaseId.TryGetValue(trace.CaseId, out var explicitBreach)
                ? explicitBreach
                : (double?)null;

            var scored = ScoreCase(trace, model, asOfUtc, slaHours, mlRemaining, mlBreach);

            // Supplied factors replace the scored case's factors only when the list is non-empty.
            if (riskFactorsByCaseId is not null
                && riskFactorsByCaseId.TryGetValue(trace.CaseId, out var factors)
                && factors.Count > 0)
            {
                scored = scored with { RiskFactors = factors };
            }

            cases.Add(scored);
        }

        // The two tie-breakers make the order deterministic when risk scores are equal.
        var ordered = cases
            .OrderByDescending(risk => risk.RiskScore)
            .ThenByDescending(risk => risk.ElapsedHours)
            .ThenBy(risk => risk.CaseId, StringComparer.Ordinal)
            .ToList();

        return new CaseRiskResult(ordered);
    }

    private static CaseRisk ScoreCase(
        EventTrace trace,
        ReferenceModel model,
        DateTime asOfUtc,
        double? slaHours,
        double? mlRemaining,
        double? mlBreachProbability)
    {
        // The caller guarantees at least one event. After sorting, the last event gives the
        // current activity and the first event marks the start.
        var ordered = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
        var currentActivity = ordered[^1].ActivityName;
        // If asOfUtc is earlier than the first event, elapsed time is clamped to zero.
        var elapsedHours = Math.Max(0d, (asOfUtc - ordered[0].Timestamp).TotalHours);

        // Empirical fallback: remaining-time samples from cases that passed the current
        // activity, and totals of cases that passed it; whole process if no reference data.
        var hasActivityStats = model.RemainingByActivity.TryGetValue(currentActivity, out var activityRemaining);
        // hasActivityStats also tells BuildEvidence whether to add the whole-process fallback
        // line.
        var remainingSamples = hasActivityStats && activityRemaining is not null ? activityRemaining : model.AllRemaining;
        // Totals fall back to the whole process on their own lookup, separate from the remaining
        // samples.
        var totals = model.TotalsThroughActivity.GetValueOrDefault(currentActivity) ?? model.AllTotals;

        var remainingP50 = Percentile(remainingSamples, 0.5);
        var remainingP90 = Percentile(remainingSamples, 0.9);
        // The pattern is false for null and for negative values, so either case uses the empirical
        // median.
        var usedMl = mlRemaining is >= 0;
        var remainingForScore = usedMl ? mlRemaining!.Value : remainingP50;
        // The upper bound is never below the ML estimate. For example, with P90 at 10 h and ML at
        // 14 h, the upper bound is 14 h.
        var remainingUpper = usedMl ? Math.Max(remainingP90, remainingForScore) : remainingP90;

        var predictedTotal = elapsedHours + remainingForScore;

        double riskScore;
        double? slaBreachProbability = null;
        var alreadyBreached = false;

        if (slaHours.HasValue)
        {
            var sla = slaHours.Value;
            // The SLA counts as breached only when elapsed time is strictly greater. Elapsed time
            // equal to the SLA is not a breach.
            alreadyBreached = elapsedHours > sla;

            if (alreadyBreached)
            {
                riskScore = 1.0;
            }
            else
            {
                if (mlBreachProbability.HasValue)
                {
                    riskScore = Math.Clamp(mlBreachProbability.Value, 0.0, 1.0);
                }
                else if (totals.Count > 0)
                {
                    // The score is the share of comparable totals above the SLA. For example,
                    // totals [10, 20, 30, 40] with an SLA of 25 give 0.5, which is medium.
                    riskScore = Fraction(totals, total => total > sla);
                }
                else
                {
                    // This branch runs only when even the whole-process totals are empty, so the
                    // score becomes a plain yes or no from the predicted total.
                    riskScore = predictedTotal > sla ? 1.0 : 0.0;
                }
            }

            // When the case is not yet breached, the breach probability is the same as the risk
            // score.
            slaBreachProbability = alreadyBreached ? 1.0 : riskScore;
        }
        else
        {
            // Without an SLA, the score is the share of comparable completed cases that finished
            // faster than this case has already run. For example, totals [5, 10, 20] with 12 h
            // elapsed give 2/3, which is high.
            riskScore = totals.Count > 0
                ? Fraction(totals, total => total < elapsedHours)
                : 0d;
        }

        // Hours are rounded to one decimal, and the score and probability to two. Level receives
        // the unrounded score.
        return new CaseRisk(
            trace.CaseId,
            currentActivity,
            Round(elapsedHours),
            Round(remainingForScore),
            Round(remainingUpper),
            Round(predictedTotal),
            Round2(riskScore),
            Level(riskScore),
            slaBreachProbability.HasValue ? Round2(slaBreachProbability.Value) : null,
            alreadyBreached,
            BuildEvidence(
                currentActivity,
                elapsedHours,
                remainingForScore,
                predictedTotal,
                hasActivityStats,
                slaHours,
                slaBreachProbability,
                alreadyBreached,
                riskScore,
                totals.Count,
                usedMl));
    }

    /// <summary>
    /// The remainingP50 argument receives remainingForScore, so it may hold the ML value rather
    /// than a true median.
    /// </summary>
    private static IReadOnlyList<ValueEvidenceItem> BuildEvidence(
        string currentActivity,
        double elapsedHours,
        double remainingP50,
        double predictedTotalP50,
        bool hasActivityStats,
        double? slaHours,
        double? slaBreachProbability,
        bool alreadyBreached,
        double riskScore,
        int comparableCount,
        bool usedMl)
    {
        var evidence = new List<ValueEvidenceItem>
        {
            new("Текущий шаг", currentActivity),
            new("Идёт уже", $"{Round(elapsedHours)} ч"),
            new("Источник прогноза остатка", usedMl ? "ML-модель (градиентный бустинг)" : "эмпирика по сопоставимым кейсам"),
            new("Ожидаемый остаток (P50)", $"{Round(remainingP50)} ч"),
            new("Прогноз полной длительности", $"{Round(predictedTotalP50)} ч")
        };

        // This line is added only when the current activity had no reference samples and
        // whole-process data was used.
        if (!hasActivityStats)
        {
            evidence.Add(new ValueEvidenceItem("Источник оценки", "весь процесс (нет данных по шагу «" + currentActivity + "»)"));
        }

        if (slaHours.HasValue)
        {
            evidence.Add(new ValueEvidenceItem("SLA длительности", $"{Round(slaHours.Value)} ч"));

            if (alreadyBreached)
            {
                evidence.Add(new ValueEvidenceItem("Статус SLA", "уже нарушен"));
            }
            else
            {
                // The value is shown as a percentage. For example, 0.456 is rounded to 0.46 and
                // formatted as "46%".
                evidence.Add(new ValueEvidenceItem(
                    "Вероятность нарушить SLA",
                    $"{Round2(slaBreachProbability ?? 0d) * 100:0.#}%"));
            }
        }
        else
        {
            evidence.Add(new ValueEvidenceItem("Медленнее сопоставимых", $"{Round2(riskScore) * 100:0.#}%"));
        }

        // The count comes from whichever totals list was used, so it is the whole-process count
        // when the activity has no data.
        evidence.Add(new ValueEvidenceItem("Сопоставимых завершённых", comparableCount.ToString()));
        return evidence;
    }

    private static ReferenceModel BuildReferenceModel(IReadOnlyList<EventTrace> referenceTraces)
    {
        var remaining = new Dictionary<string, List<double>>();
        var totalsThrough = new Dictionary<string, List<double>>();
        var allRemaining = new List<double>();
        var allTotals = new List<double>();

        foreach (var trace in referenceTraces)
        {
            if (trace.Events.Count == 0)
            {
                continue;
            }

            // Each reference case ends at its latest event, and its total duration runs from its
            // first event to that one.
            var ordered = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            var completion = ordered[^1].Timestamp;
            var total = (completion - ordered[0].Timestamp).TotalHours;

            allTotals.Add(total);

            foreach (var activityEvent in ordered)
            {
                // Every event adds one remaining sample. For example, events at 0 h, 3 h and 8 h
                // give 8, 5 and 0; the last event always gives 0.
                var remainingHours = (completion - activityEvent.Timestamp).TotalHours;
                Append(remaining, activityEvent.ActivityName, remainingHours);
                allRemaining.Add(remainingHours);
            }

            // Distinct makes a repeated activity add its case total only once, while remaining
            // samples above are added once per occurrence.
            foreach (var activityName in ordered.Select(activityEvent => activityEvent.ActivityName).Distinct())
            {
                Append(totalsThrough, activityName, total);
            }
        }

        return new ReferenceModel(remaining, totalsThrough, allRemaining, allTotals);
    }

    /// <summary>
    /// The list is created the first time a key is seen, and later values are appended to it.
    /// </summary>
    private static void Append(Dictionary<string, List<double>> map, string key, double value)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<double>();
            map[key] = list;
        }

        list.Add(value);
    }

    /// <summary>
    /// An empty list gives 0 rather than a division by zero.
    /// </summary>
    private static double Fraction(IReadOnlyList<double> values, Func<double, bool> predicate)
    {
        return values.Count == 0 ? 0d : (double)values.Count(predicate) / values.Count;
    }

    private static string Level(double riskScore)
    {
        if (riskScore >= HighThreshold)
        {
            return "high";
        }

        return riskScore >= MediumThreshold ? "medium" : "low";
    }

    /// <summary>
    /// Percentile interpolates linearly between neighbouring ranks, and an empty list gives 0. For
    /// example, [2, 4, 6, 8] at 0.9 gives rank 2.7, so 6·0.3 + 8·0.7 = 7.4.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return 0d;
        }

        var sorted = values.OrderBy(value => value).ToList();
        if (sorted.Count == 1)
        {
            return sorted[0];
        }

        var rank = percentile * (sorted.Count - 1);
        var lowerIndex = (int)Math.Floor(rank);
        var upperIndex = (int)Math.Ceiling(rank);

        if (lowerIndex == upperIndex)
        {
            return sorted[lowerIndex];
        }

        var weight = rank - lowerIndex;
        return sorted[lowerIndex] * (1d - weight) + sorted[upperIndex] * weight;
    }

    /// <summary>
    /// Math.Round defaults to rounding midpoints to even, so 0.25 becomes 0.2.
    /// </summary>
    private static double Round(double value)
    {
        return Math.Round(value, 1);
    }

    private static double Round2(double value)
    {
        return Math.Round(value, 2);
    }
}
