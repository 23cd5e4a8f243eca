/*
 * Estimates how a scenario of process changes would alter case durations in an event log, and
 * reports baseline and projected metrics with a short evidence list. Simulate first averages each
 * activity's sojourn over the original traces, then applies "insert-activity" interventions to the
 * traces in order. After that it re-projects every case through the remaining interventions. Both
 * duration lists go through ComputeMetrics, and the result holds the saved hours and the number of
 * SLA breaches avoided. A step's duration is always the gap from one event to the next after
 * sorting by timestamp, so a trace's last event adds no time.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.Mining.Algorithms;

public static class WhatIfSimulator
{
    /// <summary>
    /// Baseline durations come from the untouched traces and projected ones from the traces after
    /// inserts, so each trace's difference holds both the added steps and the per-case deltas.
    /// </summary>
    public static WhatIfResult Simulate(
        IReadOnlyList<EventTrace> traces,
        WhatIfScenario scenario,
        double? slaHours)
    {
        if (traces == null || traces.Count == 0)
        {
            return WhatIfResult.Empty;
        }

        // A null scenario means no interventions, and then projected metrics equal the baseline
        // ones.
        var interventions = scenario?.Interventions ?? Array.Empty<WhatIfIntervention>();
        // Averages are taken before inserts, so inserted steps never change the base that speed-up
        // ratios use.
        var avgSojournByActivity = AverageSojournByActivity(traces);

        // What-if симуляция строится на фактической длине кейса: именно из
        // неё вычитается или прибавляется влияние интервенций. Пересчитывать
        // длительность по правилам дизайнера нельзя — если длительность
        // шагов занижена, eliminate уменьшит кейс больше, чем реальное
        // влияние шага.
        var inserts = interventions.Where(item => item.Type == "insert-activity").ToList();
        // Only "eliminate", "reduce-rework" and "speed-up" are matched later, so any other type in
        // this list has no effect.
        var perCase = interventions.Where(item => item.Type != "insert-activity").ToList();

        // insert-activity вставляет шаг в кейсы; всё
        // остальное дельтит от фактической длины.
        var current = ApplyInserts(traces, inserts);

        var baselineDurations = traces.Select(CaseHours).ToList();
        var projectedDurations = current
            .Select(trace => ProjectedCaseHours(trace, perCase, avgSojournByActivity))
            .ToList();

        var baseline = ComputeMetrics(baselineDurations, slaHours);
        var projected = ComputeMetrics(projectedDurations, slaHours);

        // This value is negative when inserts make the projected total longer, and it is the
        // difference of two totals already rounded to 0.1 h.
        var savedHours = Round(baseline.TotalCaseHours - projected.TotalCaseHours);
        // Clamped at zero, so extra breaches from longer projected cases are not reported as
        // negative savings.
        var slaBreachesAvoided = Math.Max(0, baseline.SlaBreaches - projected.SlaBreaches);
        var evidence = new List<ValueEvidenceItem>
        {
            new("Кейсов в расчёте", baselineDurations.Count.ToString()),
            new("Медиана: было → станет", $"{baseline.MedianCaseHours} → {projected.MedianCaseHours} ч"),
            new("P95: было → станет", $"{baseline.P95CaseHours} → {projected.P95CaseHours} ч"),
            new("Экономия суммарного времени", $"{savedHours} ч")
        };

        // The SLA row is added only when a threshold was given; without one both breach counts are
        // 0.
        if (slaHours is { } threshold)
        {
            evidence.Add(new ValueEvidenceItem(
                "Нарушений SLA меньше на",
                $"{slaBreachesAvoided} (порог {Round(threshold)} ч)"));
        }

        return new WhatIfResult(baseline, projected, savedHours, slaBreachesAvoided, evidence);
    }

    /// <summary>
    /// Inserts are applied one after another, and each one receives the traces produced by the
    /// previous one.
    /// </summary>
    private static IReadOnlyList<EventTrace> ApplyInserts(
        IReadOnlyList<EventTrace> traces,
        IReadOnlyList<WhatIfIntervention> inserts)
    {
        var current = traces;
        foreach (var intervention in inserts)
        {
            // Fallback duration is the mode, else the minimum, else the maximum, else 0 h.
            var fallbackHours = intervention.DurationModeHours
                ?? intervention.DurationMinHours
                ?? intervention.DurationMaxHours
                ?? 0.0;
            current = ScenarioTraceTransformer.InsertStep(current, intervention, fallbackHours);
        }

        return current;
    }

    /// <summary>
    /// Summing consecutive gaps of sorted events equals the last timestamp minus the first, and an
    /// empty or single-event trace gives 0.
    /// </summary>
    private static double CaseHours(EventTrace trace)
    {
        var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
        double hours = 0;
        for (var index = 0; index + 1 < events.Count; index++)
        {
            hours += (events[index + 1].Timestamp - events[index].Timestamp).TotalHours;
        }

        return hours;
    }

    /// <summary>
    /// Проекция длины кейса для интервенций, не создающих шага:
    /// eliminate удаляет активность; reduce-rework убирает долю
    /// возвратов (одно выполнение сохраняется);
    /// speed-up масштабирует время пребывания в активности.
    /// </summary>
    private static double ProjectedCaseHours(
        EventTrace trace,
        IReadOnlyList<WhatIfIntervention> interventions,
        IReadOnlyDictionary<string, double> avgSojournByActivity)
    {
        var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
        var steps = new List<(string Activity, double Hours)>();
        for (var index = 0; index + 1 < events.Count; index++)
        {
            steps.Add((events[index].ActivityName, (events[index + 1].Timestamp - events[index].Timestamp).TotalHours));
        }

        // Индексы исключаемых возвратов: сначала самые длинные выполнения.
        var reworkIndices = new HashSet<int>();
        // Both lists are sorted the same way and the sort is stable, so two reduce-rework items on
        // one activity pick from the same longest-first order; the set union then removes as many
        // as the larger of the two, and they do not stack.
        foreach (var intervention in interventions.Where(item => item.Type == "reduce-rework"))
        {
            var occurrences = steps
                .Select((step, index) => (step.Activity, step.Hours, index))
                .Where(item => item.Activity == intervention.Activity)
                .OrderByDescending(item => item.Hours)
                .ToList();

            var returns = occurrences.Count - 1; // одно выполнение остаётся
            if (returns <= 0)
            {
                continue;
            }

            // Math.Round rounds midpoints to even. With 3 returns and Value 0.5, 1.5 becomes 2
            // removed; with 1 return and Value 0.5, 0.5 becomes 0 removed.
            var toRemove = (int)Math.Round(returns * Math.Clamp(intervention.Value, 0, 1));
            foreach (var occurrence in occurrences.Take(toRemove))
            {
                reworkIndices.Add(occurrence.index);
            }
        }

        var eliminated = interventions
            .Where(item => item.Type == "eliminate")
            .Select(item => item.Activity)
            .ToHashSet();

        // Several speed-ups of one activity do not stack: the strongest one applies.
        var speedUps = interventions
            .Where(item => item.Type == "speed-up")
            .GroupBy(item => item.Activity)
            .ToDictionary(
                group => group.Key,
                group => group.Min(item => SpeedUpRatio(item, avgSojournByActivity)));

        double projected = 0;
        for (var index = 0; index < steps.Count; index++)
        {
            var (activity, hours) = steps[index];
            // A step that is both eliminated and marked as rework is skipped only once.
            if (eliminated.Contains(activity) || reworkIndices.Contains(index))
            {
                continue;
            }

            // A speed-up scales only steps that are kept, so a removed rework step is not counted
            // twice.
            projected += speedUps.TryGetValue(activity, out var ratio) ? hours * ratio : hours;
        }

        return projected;
    }

    /// <summary>
    /// The ratio is Value divided by the activity's average sojourn, clamped to [0, 1]. With an
    /// average of 10 h and Value 4, each step of that activity keeps 40% of its hours, and a Value
    /// of 10 h or more leaves it unchanged. An unknown activity, or an average of zero or less,
    /// gives ratio 1.
    /// </summary>
    private static double SpeedUpRatio(WhatIfIntervention intervention, IReadOnlyDictionary<string, double> avgSojournByActivity)
    {
        if (!avgSojournByActivity.TryGetValue(intervention.Activity, out var averageSojourn) || averageSojourn <= 0)
        {
            return 1;
        }

        return Math.Clamp(intervention.Value / averageSojourn, 0, 1);
    }

    /// <summary>
    /// Only activities that have a following event get an entry, so each count is at least 1 and
    /// the division in the last line never divides by zero.
    /// </summary>
    private static IReadOnlyDictionary<string, double> AverageSojournByActivity(IReadOnlyList<EventTrace> traces)
    {
        var totals = new Dictionary<string, double>();
        var counts = new Dictionary<string, int>();
        foreach (var trace in traces)
        {
            var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            for (var index = 0; index + 1 < events.Count; index++)
            {
                var activity = events[index].ActivityName;
                var hours = (events[index + 1].Timestamp - events[index].Timestamp).TotalHours;
                totals[activity] = totals.GetValueOrDefault(activity) + hours;
                counts[activity] = counts.GetValueOrDefault(activity) + 1;
            }
        }

        return totals.ToDictionary(pair => pair.Key, pair => pair.Value / counts[pair.Key]);
    }

    private static WhatIfMetrics ComputeMetrics(IReadOnlyList<double> durations, double? slaHours)
    {
        if (durations.Count == 0)
        {
            return WhatIfMetrics.Zero;
        }

        var sorted = durations.OrderBy(value => value).ToList();
        // A breach is a duration strictly above the threshold, so a case exactly at the SLA does
        // not count.
        var slaBreaches = slaHours is { } sla
            ? durations.Count(duration => duration > sla)
            : 0;

        return new WhatIfMetrics(
            Round(Percentile(sorted, 0.5)),
            Round(Percentile(sorted, 0.95)),
            Round(durations.Sum()),
            slaBreaches,
            durations.Count);
    }

    /// <summary>
    /// The percentile uses linear interpolation between closest ranks. For five sorted values, P95
    /// gives a position of 0.95 × 4 = 3.8, which returns 0.2 × value[3] + 0.8 × value[4]. The
    /// median of five values lands exactly on index 2.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedAscending, double percentile)
    {
        if (sortedAscending.Count == 0)
        {
            return 0;
        }

        if (sortedAscending.Count == 1)
        {
            return sortedAscending[0];
        }

        var position = percentile * (sortedAscending.Count - 1);
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper)
        {
            return sortedAscending[lower];
        }

        var weight = position - lower;
        return (sortedAscending[lower] * (1 - weight)) + (sortedAscending[upper] * weight);
    }

    /// <summary>
    /// Rounds to one decimal, with midpoints going to even.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 1);
}
