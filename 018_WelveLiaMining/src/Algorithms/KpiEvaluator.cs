namespace WelveLia.Mining.Algorithms;

using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Kpi;

/// <summary>
/// Оценивает пользовательские целевые показатели (КПИ) по фактическим данным:
/// фактические значения и отклонения считаются детерминированно, без участия LLM.
/// Длительность кейса, шага и перехода, доля повторов и пропускная способность берутся из трасс
/// и метрик производительности, evidence дополняется ключами соответствующих кейсов.
/// </summary>
public static class KpiEvaluator
{
    /// <summary>Percentile used as the realised case-duration criterion that is compared with the SLA bound.</summary>
    private const double CaseDurationSlaPercentile = 0.95;

    /// <summary>Maximum number of violating case ids attached to each outcome as evidence keys.</summary>
    private const int DrillCases = 5;

    /// <summary>
    /// Считает факт и отклонение для каждого целевого показателя, покрывая весь список.
    /// </summary>
    /// <param name="targets">Целевые показатели; пустой список даёт пустой результат.</param>
    /// <param name="traces">Трассы кейсов: длительности и посещения шагов.</param>
    /// <param name="performance">
    /// Метрики производительности; пропускная способность и время активности берутся из
    /// <see cref="PerformanceAnalysisResult"/>. Может отсутствовать — тогда производные показатели
    /// получают <c>not-applicable</c>.
    /// </param>
    /// <returns>Результат оценки КПИ по всем <paramref name="targets"/>.</returns>
    public static KpiEvaluationResult Evaluate(
        IReadOnlyList<KpiTarget> targets,
        IReadOnlyList<EventTrace> traces,
        PerformanceAnalysisResult? performance)
    {
        // A null or empty target list returns the shared empty result, so no per-target outcomes
        // exist in that case.
        if (targets is null || targets.Count == 0)
        {
            return KpiEvaluationResult.Empty;
        }

        var outcomes = new List<KpiOutcome>(targets.Count);
        foreach (var target in targets)
        {
            // Each target yields exactly one outcome, in input order, and duplicates are evaluated
            // separately. Kind is matched as an exact string, so an unknown or differently cased
            // kind becomes not-applicable rather than throwing.
            var outcome = target.Kind switch
            {
                "case-duration" => EvaluateCaseDuration(target, traces),
                "activity-duration" => EvaluateActivityDuration(target, traces, performance),
                "transition-duration" => EvaluateTransitionDuration(target, traces),
                "rework-rate" => EvaluateReworkRate(target, traces),
                "throughput" => EvaluateThroughput(target, performance),
                _ => NotApplicable(target, "Неизвестный тип показателя"),
            };
            outcomes.Add(outcome);
        }

        return new KpiEvaluationResult(outcomes);
    }

    private static KpiOutcome EvaluateCaseDuration(KpiTarget target, IReadOnlyList<EventTrace> traces)
    {
        if (traces is null || traces.Count == 0)
        {
            return NotApplicable(target, "Нет трасс для оценки длительности кейсов");
        }

        // Duration is the span from the earliest to the latest timestamp, so event order within a
        // trace does not matter. Traces without events are left out of both the percentile and the
        // case total.
        var durations = traces
            .Where(trace => trace.Events.Count > 0)
            .Select(trace => (CaseId: trace.CaseId,
                Hours: (trace.Events.Max(e => e.Timestamp) - trace.Events.Min(e => e.Timestamp)).TotalHours))
            .ToList();

        if (durations.Count == 0)
        {
            return NotApplicable(target, "Нет кейсов с событиями");
        }

        // The percentile helper is given a sorted list, which is why the hours are ordered first.
        var sortedHours = durations.Select(d => d.Hours).OrderBy(hours => hours).ToList();
        var slaCriterion = Percentiles.OfSorted(sortedHours, CaseDurationSlaPercentile);
        var median = Percentiles.OfSorted(sortedHours, 0.5);

        // Cases are checked against the target one by one, but the verdict uses P95. Some cases
        // can therefore exceed the target while the outcome is still "met".
        var violating = durations.Where(d => d.Hours > target.TargetValue)
            .OrderByDescending(d => d.Hours)
            .ToList();

        // The comparison is strict, so a P95 exactly equal to the target counts as met.
        var evaluation = slaCriterion > target.TargetValue ? "violated" : "met";

        var evidence = new ValueEvidenceItem[]
        {
            new("Порог (SLA)", $"{Round(target.TargetValue)} ч"),
            new("P95 длительности кейса", $"{Round(slaCriterion)} ч"),
            new("Медиана длительности", $"{Round(median)} ч"),
            new("Кейсов сверх порога", violating.Count.ToString()),
            new("Всего кейсов", durations.Count.ToString()),
        };

        // Both values are rounded before the clamp, so a met target never shows a negative
        // deviation. For example, a P95 of 52.34 h against 48 h gives ActualValue 52.3 and BreachMagnitude
        // 4.3.
        return new KpiOutcome(
            target,
            evaluation,
            ActualValue: Round(slaCriterion),
            BreachMagnitude: Math.Max(0d, Round(slaCriterion - target.TargetValue)),
            ViolatingCaseCount: violating.Count,
            ViolatingCases: violating.Take(DrillCases).Select(d => d.CaseId).ToList(),
            Evidence: evidence);
    }

    private static KpiOutcome EvaluateActivityDuration(
        KpiTarget target,
        IReadOnlyList<EventTrace> traces,
        PerformanceAnalysisResult? performance)
    {
        if (string.IsNullOrWhiteSpace(target.Activity))
        {
            return NotApplicable(target, "Не указана активность");
        }

        // Performance metrics are required even though traces are available, and the first
        // activity with an exactly equal name is used. The verdict uses the average sojourn, while
        // the drill-down uses the longest sojourn in each case, so the two can disagree.
        var metrics = performance?.ActivityPerformances
            .FirstOrDefault(activity => activity.Activity == target.Activity);
        if (metrics is null)
        {
            return NotApplicable(target, $"Активность «{target.Activity}» отсутствует в метриках");
        }

        var actualHours = metrics.AvgSojournTime.TotalHours;
        var evaluation = actualHours > target.TargetValue ? "violated" : "met";

        // Подробность: кейсы, где эта активность выполнялась дольше порога, — по максимальному
        // ожиданию на кейс. Если трассы не переданы, блок подробностей остаётся пустым.
        var violatingByCase = traces is { Count: > 0 }
            ? ActivityViolatingCases(traces, target.Activity, target.TargetValue)
            : new List<(string CaseId, double LongestHours)>();

        var evidence = new ValueEvidenceItem[]
        {
            new("Порог шага", $"{Round(target.TargetValue)} ч"),
            new("Среднее время шага", $"{Round(actualHours)} ч"),
            new("Вхождений", metrics.Count.ToString()),
            new("Кейсов сверх порога", violatingByCase.Count.ToString()),
        };

        return new KpiOutcome(
            target,
            evaluation,
            ActualValue: Round(actualHours),
            BreachMagnitude: Math.Max(0d, Round(actualHours - target.TargetValue)),
            ViolatingCaseCount: violatingByCase.Count,
            ViolatingCases: violatingByCase.OrderByDescending(item => item.LongestHours)
                .Take(DrillCases).Select(item => item.CaseId).ToList(),
            Evidence: evidence);
    }

    private static KpiOutcome EvaluateTransitionDuration(KpiTarget target, IReadOnlyList<EventTrace> traces)
    {
        if (string.IsNullOrWhiteSpace(target.Activity) || string.IsNullOrWhiteSpace(target.ToActivity))
        {
            return NotApplicable(target, "Не указаны активности перехода (откуда/куда)");
        }

        if (traces is null || traces.Count == 0)
        {
            return NotApplicable(target, "Нет трасс для оценки перехода");
        }

        // Фактические переходы: ожидание «от → до» в каждом кейсе, где содержится этот переход.
        var transitions = ActivitySojournAnalyzer.TransitionMaxSojourns(traces, target.Activity, target.ToActivity);
        if (transitions.Count == 0)
        {
            return NotApplicable(target, $"Переход «{target.Activity} → {target.ToActivity}» не встречается");
        }

        // The guard above ensures the list is non-empty. The value is an average across cases of
        // the longest wait in each case.
        var averageHours = transitions.Average(item => item.Hours);
        var evaluation = averageHours > target.TargetValue ? "violated" : "met";

        var violating = transitions.Where(item => item.Hours > target.TargetValue)
            .OrderByDescending(item => item.Hours)
            .ToList();

        var evidence = new ValueEvidenceItem[]
        {
            new("Порог перехода", $"{Round(target.TargetValue)} ч"),
            new("Переход", target.Activity + " → " + target.ToActivity),
            new("Среднее время перехода", $"{Round(averageHours)} ч"),
            new("Кейсов сверх порога", violating.Count.ToString()),
            new("Кейсов с переходом", transitions.Count.ToString()),
        };

        return new KpiOutcome(
            target,
            evaluation,
            ActualValue: Round(averageHours),
            BreachMagnitude: Math.Max(0d, Round(averageHours - target.TargetValue)),
            ViolatingCaseCount: violating.Count,
            ViolatingCases: violating.Take(DrillCases).Select(item => item.CaseId).ToList(),
            Evidence: evidence);
    }

    private static KpiOutcome EvaluateReworkRate(KpiTarget target, IReadOnlyList<EventTrace> traces)
    {
        if (traces is null || traces.Count == 0)
        {
            return NotApplicable(target, "Нет трасс для оценки повторов");
        }

        // Доля кейсов, в которых хотя бы одна активность повторяется; число повторных
        // заходов на каждой активности собирается по кейсу.
        var casesWithRework = new List<(string CaseId, int ExcessOccurrences)>();
        foreach (var trace in traces)
        {
            var countByActivity = new Dictionary<string, int>();
            foreach (var activityEvent in trace.Events)
            {
                countByActivity[activityEvent.ActivityName] =
                    countByActivity.GetValueOrDefault(activityEvent.ActivityName) + 1;
            }

            // Excess counts repeat visits only. For example, A, B, A, C, A gives A three times, so
            // the excess is 2.
            var excess = countByActivity.Values.Where(count => count > 1).Sum(count => count - 1);
            if (excess > 0)
            {
                casesWithRework.Add((trace.CaseId, excess));
            }
        }

        // The denominator includes traces with no events, unlike case duration. The result is a
        // percentage from 0 to 100, and the target is read on that same scale.
        var ratePercent = (double)casesWithRework.Count / traces.Count * 100d;
        var evaluation = ratePercent > target.TargetValue ? "violated" : "met";

        var evidence = new ValueEvidenceItem[]
        {
            new("Порог доли повторов", $"{Round(target.TargetValue)} %"),
            new("Доля кейсов с повторами", $"{Round(ratePercent)} %"),
            new("Кейсов с повторами", casesWithRework.Count.ToString()),
            new("Всего кейсов", traces.Count.ToString()),
        };

        return new KpiOutcome(
            target,
            evaluation,
            ActualValue: Round(ratePercent),
            BreachMagnitude: Math.Max(0d, Round(ratePercent - target.TargetValue)),
            ViolatingCaseCount: casesWithRework.Count,
            ViolatingCases: casesWithRework.OrderByDescending(c => c.ExcessOccurrences)
                .Take(DrillCases).Select(c => c.CaseId).ToList(),
            Evidence: evidence);
    }

    private static KpiOutcome EvaluateThroughput(KpiTarget target, PerformanceAnalysisResult? performance)
    {
        var series = performance?.ThroughputSeries;
        if (series is null || series.Count == 0)
        {
            return NotApplicable(target, "Нет данных пропускной способности");
        }

        // The guard above ensures Average and Min have a non-empty series. The worst period
        // appears only as evidence and does not affect the verdict.
        var averageCases = series.Average(entry => entry.CompletedCases);
        var worstPeriodCases = series.Min(entry => entry.CompletedCases);
        // The direction is reversed here: the target is a minimum, so falling below it is a
        // violation and BreachMagnitude is measured as target minus actual.
        var evaluation = averageCases < target.TargetValue ? "violated" : "met";

        var evidence = new ValueEvidenceItem[]
        {
            new("Порог (мин. за период)", Round(target.TargetValue).ToString()),
            new("Средняя пропускная способность", $"{Round(averageCases)} кейсов/период"),
            new("Худший период", $"{worstPeriodCases} кейсов"),
            new("Периодов", series.Count.ToString()),
        };

        // keyValues пуст: пропускная способность — агрегат по периодам, а не по отдельным кейсам.
        return new KpiOutcome(
            target,
            evaluation,
            ActualValue: Round(averageCases),
            BreachMagnitude: Math.Max(0d, Round(target.TargetValue - averageCases)),
            ViolatingCaseCount: 0,
            ViolatingCases: Array.Empty<string>(),
            Evidence: evidence);
    }

    /// <summary>Ожидание шага по кейсам сверх порога, с максимальным ожиданием на кейс (для целевого времени шага).</summary>
    private static List<(string CaseId, double LongestHours)> ActivityViolatingCases(
        IReadOnlyList<EventTrace> traces, string activity, double targetHours) =>
        ActivitySojournAnalyzer.CaseMaxSojourns(traces, activity)
            .Where(sojourn => sojourn.Hours > targetHours)
            .Select(sojourn => (sojourn.CaseId, sojourn.Hours))
            .ToList();

    /// <summary>
    /// ActualValue is null rather than zero, so a not-applicable outcome cannot be mistaken for a
    /// measured value.
    /// </summary>
    private static KpiOutcome NotApplicable(KpiTarget target, string reason) => new(
        target,
        "not-applicable",
        ActualValue: null,
        BreachMagnitude: 0d,
        ViolatingCaseCount: 0,
        ViolatingCases: Array.Empty<string>(),
        Evidence: new ValueEvidenceItem[] { new("Причина", reason) });

    /// <summary>
    /// Math.Round defaults to rounding half to even, so 0.25 becomes 0.2, not 0.3.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 1);
}
