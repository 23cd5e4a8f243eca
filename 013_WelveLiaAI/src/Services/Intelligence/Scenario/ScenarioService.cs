/*
 * Runs a what-if scenario over event traces by turning a plan of insert and exclude steps into an
 * ordered list of trace transformations. It applies them one after another and records how each
 * moves the median lead time, where lead time is the hours between a case's first and last event.
 * It then compares before/after metrics, builds a directly-follows-graph diff, and adds a
 * bootstrap band around the median delta. It also checks whether the baseline drifted over time
 * and adds an optional rework-loop behavioral layer. Run wraps a single intervention into a
 * one-step plan for RunPlan, which drives all the static helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.AI.Services;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>
/// The injected enrichment service is used only to turn the baseline and scenario trace sets into
/// directly-follows graphs for the diff.
/// </summary>
public sealed class ScenarioService(IDfgEnrichmentService enrichment) : IScenarioService
{
    // Addressability: доля кейсов, которых шаг реально достигает. Не измеримо из одних событий —
    // берём 1.0 (шаг достигаем для всех релевантных кейсов).
    private const double Addressability = 1.0;

    // Неопределённость: сколько прогонов Monte-Carlo и фиксированный сид (детерминизм без DI).
    private const int UncertaintyDraws = 300;
    /// <summary>
    /// A fixed seed makes the band identical across runs for the same inputs. Each of the 300 draws
    /// resamples every baseline case, so cost grows with draws times cases.
    /// </summary>
    private const int UncertaintySeed = 20260617;

    /// <summary>
    /// Each side of the split date needs at least five completed cases before drift is measured;
    /// otherwise reliability is reported as unknown.
    /// </summary>
    private const int MinReliabilitySide = 5;
    /// <summary>
    /// A relative drift of 0.25 or more marks the baseline unstable. For example, medians 40 → 52
    /// give 12/52 ≈ 0.23, which is still stable.
    /// </summary>
    private const double DriftStabilityThreshold = 0.25;

    /// <summary>
    /// One builder instance is shared by all calls of this service.
    /// </summary>
    private readonly DfgDiffBuilder _diffBuilder = new();

    public ScenarioResult Run(
        IReadOnlyList<EventTrace> baselineTraces,
        WhatIfIntervention insert,
        double? slaHours,
        Guid businessProcessId)
    {
        // Схлопывает одиночную вставку (WhatIfIntervention) в ScenarioPlan с одним InsertSequenceStep
        // и делегирует в RunPlan — без дублирования вычислений. Дефолты длительностей (Min/Mode/Max) те же.
        var modeDeprecated = insert.DurationModeHours
                             ?? insert.DurationMinHours
                             ?? insert.DurationMaxHours
                             ?? 0d;
        // A missing min or max falls back to the mode, and the mode falls back to min, then max,
        // then 0. For example, with only DurationMinHours = 2 set, the step becomes (2, 2, 2), a
        // degenerate triangle that adds no spread to the band.
        var step = new NewStep(
            insert.NewActivity ?? string.Empty,
            insert.DurationMinHours ?? modeDeprecated,
            modeDeprecated,
            insert.DurationMaxHours ?? modeDeprecated,
            CatchRate: insert.CatchRate,
            ReworkLoopActivity: insert.ReworkLoopActivity);
        // Null From/To activities become empty strings, and the intervention's FromDateUtc becomes
        // the insert's date filter.
        var plan = new ScenarioPlan([
            new InsertSequenceStep(insert.FromActivity ?? string.Empty, insert.ToActivity ?? string.Empty,
                [step], insert.FromDateUtc)
        ]);

        // A single intervention and the equivalent one-step plan therefore produce identical
        // results.
        return RunPlan(baselineTraces, plan, slaHours, businessProcessId);
    }

    public ScenarioResult RunPlan(
        IReadOnlyList<EventTrace> baselineTraces,
        ScenarioPlan plan,
        double? slaHours,
        Guid businessProcessId)
    {
        // With no baseline, ScenarioResult.Empty is returned as is; the later early exits at least
        // record the baseline case count.
        if (baselineTraces is null || baselineTraces.Count == 0)
            return ScenarioResult.Empty;

        // A null plan or a plan without steps yields an empty result.
        if (plan?.Steps is null || plan.Steps.Count == 0)
            return ScenarioResult.Empty with { BaselineCaseCount = baselineTraces.Count };

        // Only these two step kinds produce operations; any other step type in the plan is
        // ignored.
        var inserts = plan.Steps.OfType<InsertSequenceStep>().ToList();
        var excludes = plan.Steps.OfType<ExcludeActivityStep>().ToList();

        // Затронутые кейсы — объединение по всем вставкам (кейс затронут, если в нём есть точка перехода
        // хотя бы одной вставки).
        var affected = baselineTraces
            .Where(t => inserts.Any(i => ScenarioTraceTransformer.HasTransitionPoint(t, i.FromActivity, i.ToActivity, i.FromDateUtc)))
            .ToList();

        // A plan with excludes still runs even when no case has an insert's transition point. Only
        // inserts that match nothing and no excludes end here.
        if (affected.Count == 0 && excludes.Count == 0)
            return ScenarioResult.Empty with { BaselineCaseCount = baselineTraces.Count };

        // ─── 1. Операции сценария ─────────────────────────────────────────
        var (ops, behavioralLoops) = BuildPlanOps(inserts, excludes, affected);

        // ─── 2. Водопад дельты медианы + преобразованные кейсы ────────────
        var current = baselineTraces;
        // The baseline median is taken from the untouched traces, and every later median is
        // compared against the previous one.
        var baselineMedian = MedianLead(current);
        var runningMedian = baselineMedian;
        var waterfall = new List<ScenarioWaterfallItem>(ops.Count);
        // Each item's delta is measured from the median left by the previous op, so the items sum
        // to the cumulative delta, but the order of ops changes the split. Example: baseline 40,
        // loop removal → 36 (−4), exclude → 33 (−3), insert → 35 (+2), cumulative −5.
        foreach (var op in ops)
        {
            // Each op receives the output of the previous op, not the baseline.
            current = op.Apply(current);
            var medianAfter = MedianLead(current);
            waterfall.Add(new ScenarioWaterfallItem(
                op.Label,
                medianAfter - runningMedian,
                op.IsAssumption));
            runningMedian = medianAfter;
        }

        var scenarioTraces = current;
        // Equals the sum of all waterfall deltas; it is zero when there are no ops.
        var cumulativeMedianDelta = runningMedian - baselineMedian;

        // ─── 3. Метрики «до / после» ──────────────────────────────────────
        var baseline = Metrics(baselineTraces, slaHours);
        // Both sides go through the same simulator path, so their metrics are directly comparable.
        var scenario = Metrics(scenarioTraces, slaHours);
        // DFG-diff через TraceDfgEnricher.
        var diffResult = _diffBuilder.Build(
            EnrichFromTraces(businessProcessId, baselineTraces),
            EnrichFromTraces(businessProcessId, scenarioTraces));

        // ─── 4. Неопределённость оценки дельты: бутстрап по кейсам + шагам ────────────────
        // Дельта = L_scenario − L_baseline (медиана), бутстрап идёт по парам кейсов «до / после».
        // Базовая дельта фиксируется как точка дельты, полоса P10/P90 = неопределённость.
        var pointDelta = cumulativeMedianDelta;
        // The raw band comes from resampled pairs and may be centred away from the point delta.
        var bandRaw = EstimateLeadBand(baselineTraces, scenarioTraces, inserts);
        // After recentring, the shown middle value equals the rounded waterfall total, while the
        // width comes from the bootstrap.
        var band = Recenter(bandRaw, pointDelta);
        // Полоса пересчитывается от ТОЧЕЧНОГО ЗНАЧЕНИЯ (cumulativeMedianDelta), а НЕ от середины
        // бутстрапа: семантика P10/P90 = неопределённость около точки.

        var mechanicsNode = new ScenarioMechanics(
            baseline,
            scenario,
            Math.Round(pointDelta, 1),
            band,
            scenario.SlaBreaches - baseline.SlaBreaches);

        // ─── 5. Поведенческий слой ────────────────────────────────────────
        // Поведенческое допущение — только для шагов с CatchRate > 0 и непустым ReworkLoopActivity.
        var splitDate = inserts.Select(insert => insert.FromDateUtc).FirstOrDefault(date => date.HasValue);
        // The split date is the first insert's FromDateUtc that has a value; if none has one,
        // ComputeReliability uses the median completion date. Only affected cases are checked.
        var reliability = ComputeReliability(affected, splitDate);
        var behavior = BuildBehavior(affected, scenarioTraces, behavioralLoops, plan);
        var evidence = BuildEvidence(
            baseline,
            scenario,
            slaHours,
            band,
            behavior,
            waterfall);

        // A reliability built in the drift branch always carries a Note, which the ! relies on.
        if (reliability.Sufficient && !reliability.Stable)
            evidence.Add(new ValueEvidenceItem(
                "⚠ База нестабильна",
                reliability.Note!));

        // The affected count here covers only insert-matched cases, so a plan of only excludes
        // reports 0 affected.
        var narrative = Narrate(inserts, excludes, baseline, scenario, affected.Count);

        // ProjectedTraces exposes the final transformed traces that all scenario metrics were
        // computed from.
        return new ScenarioResult(
            mechanicsNode,
            behavior,
            reliability,
            diffResult,
            waterfall,
            baselineTraces.Count,
            affected.Count,
            narrative,
            evidence,
            ProjectedTraces: scenarioTraces);
    }

    /// <summary>
    /// Recenter полосы P10/P90 в точечное значение: сохраняет ширину, обнуляет смещение
    /// бутстрап-медианы. После Recenter band.P50 == point.
    /// </summary>
    private static ScenarioUncertainty.Band Recenter(ScenarioUncertainty.Band band, double point)
    {
        // Shifting both ends by the same amount keeps the width. Example: band (−6, −3, 1) with
        // point −4 gives shift −1 and a result of (−7, −4, 0).
        var shift = point - band.P50;
        return new ScenarioUncertainty.Band(
            Math.Round(band.P10 + shift, 1),
            Math.Round(point, 1),
            Math.Round(band.P90 + shift, 1));
    }

    /// <summary>
    /// Строит ВСЕ операции сценария в едином списке: сначала снятие петель доработки
    /// (поведенческое допущение), затем исключения шагов, затем вставки.
    /// </summary>
    private static (List<ScenarioOp> Ops, List<string> BehavioralLoops) BuildPlanOps(
        IReadOnlyList<InsertSequenceStep> inserts,
        IReadOnlyList<ExcludeActivityStep> excludes,
        IReadOnlyList<EventTrace> affectedTraces)
    {
        // Operations are applied in list order: loop removals, then exclusions, then inserts.
        var ops = new List<ScenarioOp>();
        var behavioralLoops = new List<string>();

        foreach (var insert in inserts)
        {
            foreach (var step in insert.NewSteps)
            {
                // This matches only a non-null CatchRate above zero, which is bound to catchRate,
                // together with a non-empty loop activity.
                if (step.CatchRate is > 0d and var catchRate
                    && !string.IsNullOrEmpty(step.ReworkLoopActivity))
                {
                    var loopActivity = step.ReworkLoopActivity!;
                    // With Addressability 1.0, fraction is catchRate clamped to [0, 1]; for
                    // example, 1.5 becomes 1.
                    var fraction = Math.Clamp(catchRate * Addressability, 0d, 1d);
                    // The loop op is added only if some affected trace contains the loop activity,
                    // matched case-sensitively.
                    var anyEvent = affectedTraces.Any(trace => trace.Events.Any(activityEvent =>
                        string.Equals(activityEvent.ActivityName, loopActivity, StringComparison.Ordinal)));
                    if (fraction <= 0d || !anyEvent)
                        continue;

                    // The same loop name can be added twice if two steps share it; BuildBehavior
                    // removes duplicates through a set.
                    behavioralLoops.Add(loopActivity);
                    var loopIntervention = LoopIntervention(insert, step);
                    // Each closure captures its own loopIntervention and fraction, so steps do not
                    // share state.
                    ops.Add(new ScenarioOp(
                        $"Снятые возвраты «{loopActivity}» (допущение {Percent(catchRate)})",
                        IsAssumption: true,
                        Apply: traces => ScenarioTraceTransformer.RemoveReworkLoop(traces, loopIntervention, fraction)));
                }
            }
        }

        // Exclusions run after loop removal, so loop removal still sees every original activity.
        foreach (var exclude in excludes)
        {
            ops.Add(new ScenarioOp(
                "Исключён шаг «" + exclude.Activity + "»",
                IsAssumption: false,
                Apply: traces => ScenarioTraceTransformer.RemoveActivity(traces, exclude.Activity)));
        }

        // Inserts run last, so excludes and loop removal never touch the inserted steps.
        foreach (var insert in inserts)
        {
            // Все новые шаги вставки применяются одним блоком на переходе From → To.
            var blockSteps = insert.NewSteps.Select(step => (step.Name, step.DurationModeHours)).ToList();
            var insertDesc =
                $"Вставка «{string.Join(" + ", insert.NewSteps.Select(step => step.Name))}» " +
                $"({insert.FromActivity} → {insert.ToActivity})";
            ops.Add(new ScenarioOp(
                insertDesc,
                IsAssumption: false,
                Apply: traces => ScenarioTraceTransformer.InsertSequence(traces, insert.FromActivity, insert.ToActivity, blockSteps, insert.FromDateUtc)));
        }

        return (ops, behavioralLoops);
    }

    /// <summary>
    /// Packs the insert's transition, the step's name, the insert's FromDateUtc and the step's
    /// ReworkLoopActivity into a WhatIfIntervention for RemoveReworkLoop. The remaining arguments
    /// are fixed literals or null.
    /// </summary>
    private static WhatIfIntervention LoopIntervention(InsertSequenceStep insert, NewStep step) =>
        new(
            "insert-activity",
            "",
            0d,
            insert.FromActivity,
            insert.ToActivity,
            step.Name,
            null,
            null,
            null,
            insert.FromDateUtc,
            null,
            step.ReworkLoopActivity);

    private static ScenarioReliability ComputeReliability(
        IReadOnlyList<EventTrace> affectedTraces,
        DateTime? splitDateUtc)
    {
        // Traces without events have no completion time and are dropped before counting.
        var cases = affectedTraces
            .Select(trace => (CompletionUtc: CompletionUtc(trace), LeadHours: LeadHours(trace)))
            .Where(item => item.CompletionUtc is not null)
            .ToList();

        // Fewer than 10 affected cases with events give an unknown reliability.
        if (cases.Count < 10)
            return ScenarioReliability.Unknown with
            {
                Note = "Недостаточно кейсов для оценки устойчивости базы."
            };

        var splitDate = splitDateUtc
                        ?? MedianDate(cases.Select(item => item.CompletionUtc!.Value).ToList());

        // The comparison is strict here and inclusive below, so a case completing exactly at the
        // split date counts as after.
        var leadsBefore = cases
            .Where(item => item.CompletionUtc!.Value < splitDate)
            .Select(item => item.LeadHours)
            .ToList();
        var leadsAfter = cases
            .Where(item => item.CompletionUtc!.Value >= splitDate)
            .Select(item => item.LeadHours)
            .ToList();

        // Either side below MinReliabilitySide cases gives an unknown reliability.
        if (leadsBefore.Count < MinReliabilitySide || leadsAfter.Count < MinReliabilitySide)
            return ScenarioReliability.Unknown with
            {
                Note = "Слишком мало кейсов по одну сторону даты — устойчивость базы не оценить."
            };

        // Medians are rounded to one decimal before drift, so drift is computed from the values
        // shown in the note.
        var before = Math.Round(Median(leadsBefore), 1);
        var after = Math.Round(Median(leadsAfter), 1);
        // Dividing by the larger median keeps drift within [0, 1], since leads are never negative.
        // Example: 40 → 60 gives 20/60 ≈ 0.33, which is unstable. When both medians are 0, drift
        // is 0.
        var denominator = Math.Max(before, after);
        var drift = denominator > 0
            ? Math.Abs(after - before) / denominator
            : 0d;
        var stable = drift < DriftStabilityThreshold;

        string note;
        if (!stable)
        {
            note =
                $"База ДРЕЙФУЕТ: медиана lead {before} → {after} ч (дрейф {Percent(drift)}) — " +
                "исторический процесс менялся, трактуйте результат осторожнее.";
        }
        else
        {
            note =
                $"База устойчива: медиана lead {before} → {after} ч (дрейф {Percent(drift)}) — оценка надёжна.";
        }

        return new ScenarioReliability(
            Sufficient: true,
            Stable: stable,
            LeadMedianBeforeHours: before,
            LeadMedianAfterHours: after,
            DriftPercent: Math.Round(drift, 4),
            Note: note);
    }

    /// <summary>Момент завершения кейса = момент последнего события кейса.</summary>
    private static DateTime? CompletionUtc(EventTrace trace) =>
        trace.Events.Count == 0
            ? null
            : trace.Events.Max(activityEvent => activityEvent.Timestamp);

    /// <summary>
    /// Sorts the passed list in place and returns the upper middle element for even counts; for 4
    /// dates it picks index 2.
    /// </summary>
    private static DateTime MedianDate(List<DateTime> dates)
    {
        dates.Sort();
        return dates[dates.Count / 2];
    }

    /// <summary>
    /// Поведенческий слой: из данных нельзя вывести, какую долю возвратов шаг реально снимет,
    /// поэтому явный CatchRate шага берётся как КОЭФФИЦИЕНТ и честно помечается как ДОПУЩЕНИЕ.
    /// <para>
    /// Считается, когда есть хоть одна петля доработки, найденная в затронутых кейсах. Если
    /// поведенческие шаги заданы, но петля не найдена — показывается чистый механический эффект.
    /// </para>
    /// </summary>
    private static ScenarioBehavior BuildBehavior(
        IReadOnlyList<EventTrace> affectedTraces,
        IReadOnlyList<EventTrace> scenarioTraces,
        IReadOnlyList<string> behavioralLoops,
        ScenarioPlan plan)
    {
        // Loop names are deduplicated with ordinal matching, as in BuildPlanOps.
        var loops = behavioralLoops.ToHashSet(StringComparer.Ordinal);
        var affectedIds = affectedTraces.Select(trace => trace.CaseId).ToHashSet(StringComparer.Ordinal);

        // Repeats the BuildPlanOps condition without the check that the loop occurs. This
        // separates "no behavioral steps" from "behavioral steps whose loop was never seen".
        var hasBehavior = plan.Steps.OfType<InsertSequenceStep>()
            .SelectMany(insert => insert.NewSteps)
            .Any(step => step.CatchRate is > 0d && !string.IsNullOrEmpty(step.ReworkLoopActivity));
        if (behavioralLoops.Count == 0)
        {
            if (!hasBehavior)
                return ScenarioBehavior.None;
            return new ScenarioBehavior(
                IsAssumption: false,
                ReworkReturnRateBaseline: 0d,
                ReworkReturnRateScenario: 0d,
                Note: "Петля доработки не найдена в затронутых кейсах — поведенческое допущение " +
                      "не применено, показан чистый механический эффект.");
        }

        // Both rates use the affected-case count as their denominator, and scenario hits count
        // only traces whose CaseId is among the affected. Example: 20 affected, 8 with the loop
        // before and 3 after give 0.4 → 0.15.
        var baselineDenominatorCases = affectedTraces;
        var scenarioDenominatorCases = scenarioTraces;
        var baselineLoopHit = baselineDenominatorCases.Count(trace =>
            trace.Events.Any(activityEvent => loops.Contains(activityEvent.ActivityName)));
        var scenarioLoopHit = scenarioDenominatorCases.Count(trace =>
            affectedIds.Contains(trace.CaseId)
            && trace.Events.Any(activityEvent => loops.Contains(activityEvent.ActivityName)));

        var baselineDenominator = baselineDenominatorCases.Count;
        // Guards the division below.
        if (baselineDenominator == 0)
            return ScenarioBehavior.None;

        var baselineRate = (double)baselineLoopHit / baselineDenominator;
        var scenarioRate = (double)scenarioLoopHit / baselineDenominator;

        return new ScenarioBehavior(
            IsAssumption: true,
            ReworkReturnRateBaseline: Math.Round(baselineRate, 4),
            ReworkReturnRateScenario: Math.Round(scenarioRate, 4),
            Note:
                $"Допущение (НЕ из данных): доля возвратов {Percent(baselineRate)} → {Percent(scenarioRate)} " +
                "за счёт снятия петель доработки. Снятые петли сокращают lead — двигайте catch-rate, " +
                "чтобы увидеть чувствительность.");
    }

    private static List<ValueEvidenceItem> BuildEvidence(
        WhatIfMetrics baseline,
        WhatIfMetrics scenario,
        double? slaHours,
        ScenarioUncertainty.Band band,
        ScenarioBehavior behavior,
        IReadOnlyList<ScenarioWaterfallItem> waterfall)
    {
        // The first three items are always present, and the band's middle value equals the
        // recentred point delta.
        var evidence = new List<ValueEvidenceItem>
        {
            new("Медиана lead: было → станет", $"{baseline.MedianCaseHours} → {scenario.MedianCaseHours} ч"),
            new("P95 lead: было → станет", $"{baseline.P95CaseHours} → {scenario.P95CaseHours} ч"),
            new("Дельта медианы (полоса P10–P90)",
                $"{band.P50} ч ({band.P10}…{band.P90})")
        };

        // The format shows a sign and one decimal for non-zero deltas and a plain "0" for zero.
        foreach (var w in waterfall)
            evidence.Add(new ValueEvidenceItem(
                w.IsAssumption ? w.Label + " (допущение)" : w.Label,
                $"{w.DeltaHours:+0.0;-0.0;0} ч"));

        // The SLA comparison is shown only when a threshold was given.
        if (slaHours is double s)
            evidence.Add(new ValueEvidenceItem(
                "Нарушений SLA: было → станет",
                $"{baseline.SlaBreaches} → {scenario.SlaBreaches} (порог {s} ч)"));

        if (behavior.IsAssumption)
            evidence.Add(new ValueEvidenceItem(
                "Доля возвратов (ДОПУЩЕНИЕ): было → станет",
                Percent(behavior.ReworkReturnRateBaseline) + " → " + Percent(behavior.ReworkReturnRateScenario)));

        return evidence;
    }

    // ─── helpers ──────────────────────────────────────────────────────────

    private static string Narrate(
        IReadOnlyList<InsertSequenceStep> inserts,
        IReadOnlyList<ExcludeActivityStep> excludes,
        WhatIfMetrics baseline,
        WhatIfMetrics scenario,
        int affectedCount)
    {
        // Parts list inserts first, then exclusions, matching the order of plan steps by kind
        // rather than their original order.
        var parts = new List<string>();
        foreach (var insert in inserts)
        {
            parts.Add(
                $"вставлен блок «{string.Join(" + ", insert.NewSteps.Select(step => step.Name))}» " +
                $"на переходе «{insert.FromActivity}» → «{insert.ToActivity}»");
        }

        foreach (var exclude in excludes)
            parts.Add("исключён шаг «" + exclude.Activity + "»");

        return $"Сценарий: {string.Join("; ", parts)}. Затронуто {affectedCount} кейсов, " +
               $"медиана lead {baseline.MedianCaseHours} → {scenario.MedianCaseHours} ч.";
    }

    /// <summary>
    /// Simulating an empty scenario and taking its Baseline reuses the simulator's metric
    /// calculation for any trace set.
    /// </summary>
    private static WhatIfMetrics Metrics(IReadOnlyList<EventTrace> traces, double? slaHours) =>
        WhatIfSimulator.Simulate(
            traces,
            new WhatIfScenario(Array.Empty<WhatIfIntervention>()),
            slaHours).Baseline;

    /// <summary>
    /// Неопределённость оценки дельты медианы: бутстрап по парам кейсов «до / после» плюс
    /// треугольное семплирование длительностей новых шагов (отклонение от моды, умноженное
    /// на число точек перехода в кейсе).
    /// </summary>
    private static ScenarioUncertainty.Band EstimateLeadBand(
        IReadOnlyList<EventTrace> baselineTraces,
        IReadOnlyList<EventTrace> scenarioTraces,
        IReadOnlyList<InsertSequenceStep> inserts)
    {
        // If CaseIds repeat, the last scenario trace wins.
        var scenarioLeadByCase = new Dictionary<string, double>(scenarioTraces.Count);
        foreach (var trace in scenarioTraces)
            scenarioLeadByCase[trace.CaseId] = LeadHours(trace);

        // Все новые шаги всех вставок — все семплируются независимо (дельта = сумма их длительностей).
        var flatSteps = new List<(int InsertIdx, double Min, double Mode, double Max)>();
        // Each flattened step remembers the index of the insert it belongs to, so sampled shifts
        // are summed per insert.
        for (var eventIdx = 0; eventIdx < inserts.Count; eventIdx++)
        {
            foreach (var step in inserts[eventIdx].NewSteps)
                flatSteps.Add((eventIdx, step.DurationMinHours, step.DurationModeHours, step.DurationMaxHours));
        }

        // For every baseline case, this records both leads and how many transition points each
        // insert has in it.
        var perCase = baselineTraces
            .Select(trace =>
            {
                var counts = new int[inserts.Count];
                for (var eventIdx = 0; eventIdx < inserts.Count; eventIdx++)
                    counts[eventIdx] = ScenarioTraceTransformer.CountTransitionPoints(
                        trace, inserts[eventIdx].FromActivity, inserts[eventIdx].ToActivity, inserts[eventIdx].FromDateUtc);
                // A case missing from the scenario set falls back to its baseline lead, which
                // gives it zero deterministic change.
                return (Lead: LeadHours(trace),
                        LeadScenario: scenarioLeadByCase.TryGetValue(trace.CaseId, out var l) ? l : LeadHours(trace),
                        Counts: counts);
            })
            .ToList();
        if (perCase.Count == 0)
            return new ScenarioUncertainty.Band(0, 0, 0);

        // Each draw below returns one median delta; ScenarioUncertainty.Estimate turns the
        // collected draws into the band.
        return ScenarioUncertainty.Estimate(UncertaintyDraws, UncertaintySeed, random =>
        {
            // 1) Длительности новых шагов — до бутстрап-итерации.
            var pStepMin = new double[inserts.Count];
            // Subtracts the mode because the scenario leads already contain the mode durations.
            // Example: a step (2, 4, 8) sampled at 5 adds +1 h per transition point of its insert.
            foreach (var (eventIdx, min, mode, max) in flatSteps)
                pStepMin[eventIdx] += ScenarioUncertainty.TriangularSample(random, min, mode, max) - mode;

            // 2) Бутстрап по кейсам; lead_per_case_k = base_k + |transition|_event_k · shift_event.
            var drawn = ScenarioUncertainty.BootstrapIndices(random, perCase.Count);
            var leadsBefore = new List<double>(drawn.Length);
            var leadsAfter = new List<double>(drawn.Length);
            foreach (var k in drawn)
            {
                var c = perCase[k];
                // The per-case shift is the sum over inserts of transition count times that
                // insert's sampled shift. Example: counts [2, 0] with shift +1 h on the first
                // insert give +2 h.
                var pLC = 0d;
                for (var eventIdx = 0; eventIdx < pStepMin.Length; eventIdx++)
                    pLC += c.Counts[eventIdx] * pStepMin[eventIdx];
                leadsBefore.Add(c.Lead);
                leadsAfter.Add(c.LeadScenario + pLC);
            }

            // Median sorts these per-draw lists in place, which is harmless because they are
            // rebuilt every draw.
            return Median(leadsAfter) - Median(leadsBefore);
        });
    }

    /// <summary>Медиана lead по набору кейсов.</summary>
    private static double MedianLead(IReadOnlyList<EventTrace> traces) =>
        Median(traces.Select(LeadHours).ToList());

    /// <summary>
    /// Events are ordered by timestamp, so input order does not matter. A case with fewer than two
    /// events has lead 0.
    /// </summary>
    private static double LeadHours(EventTrace trace)
    {
        var ordered = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
        return ordered.Count < 2 ? 0 : (ordered[^1].Timestamp - ordered[0].Timestamp).TotalHours;
    }

    /// <summary>
    /// Sorts the caller's list in place and returns 0 for an empty list. An even count averages the
    /// two middle values, so [1, 3, 5, 7] gives 4.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0)
            return 0;
        values.Sort();
        var n = values.Count;
        return n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2d;
    }

    /// <summary>
    /// Example: 0.2345 gives "23.5%"; the decimal separator follows the current culture.
    /// </summary>
    private static string Percent(double fraction) =>
        $"{Math.Round(fraction * 100d, 1)}%";

    /// <summary>
    /// Both graphs use the same business process id, so the diff compares only the effect of the
    /// trace changes.
    /// </summary>
    private DirectlyFollowsGraph EnrichFromTraces(Guid businessProcessId, IReadOnlyList<EventTrace> traces) =>
        TraceDfgEnricher.Enrich(enrichment, businessProcessId, traces);

    /// <summary>
    /// Label and IsAssumption feed the waterfall and evidence lines; Apply maps a whole trace list
    /// to a new one.
    /// </summary>
    private sealed record ScenarioOp(
        string Label,
        bool IsAssumption,
        Func<IReadOnlyList<EventTrace>, IReadOnlyList<EventTrace>> Apply);
}
