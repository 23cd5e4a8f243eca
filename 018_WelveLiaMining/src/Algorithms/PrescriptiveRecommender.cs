/*
 * Turns a forward forecast and per-case risk scores into a list of recommendations. Recommend
 * checks the forecast first, then runs three builders in turn. Each builder appends at most one
 * item to a shared output list. The list is then sorted by expected benefit in hours, largest
 * first.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Prescription;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Строит рекомендации из прогноза "куда дрейфует" и риска кейсов. Три вида рекомендаций, каждый со
/// своей грубой оценкой выгоды в часах (это ориентир, а не обещанная экономия). Каждая рекомендация
/// ссылается на кейсы-доказательство, чтобы ею можно было воспользоваться.
/// </summary>
public static class PrescriptiveRecommender
{
    /// <summary>
    /// The bottleneck builder compares raw stage hours against this limit, and the SLA builder
    /// compares its rounded sum. The escalation builder never applies it.
    /// </summary>
    private const double MinBenefitHours = 0.5; // ниже — шум, рекомендацию не даём
    /// <summary>
    /// Caps only the AffectedCases list. Counts shown in rationale and evidence still cover every
    /// matching case.
    /// </summary>
    private const int MaxCases = 5;

    public static RecommendationResult Recommend(
        ForwardForecastResult forecast,
        IReadOnlyList<CaseRisk> risks,
        double? slaHours)
    {
        // With no open cases, Empty is returned even when risks hold breached cases, so no
        // recommendation of any kind is produced.
        if (forecast is null || forecast.TotalOpenCases == 0)
        {
            return RecommendationResult.Empty;
        }

        // A null risk list is treated as empty. Then the bottleneck recommendation can still
        // appear, but with no affected cases.
        risks ??= Array.Empty<CaseRisk>();
        var recommendations = new List<Recommendation>();

        AddBottleneckRelief(forecast, risks, recommendations);
        AddSlaPrevention(risks, slaHours, recommendations);
        AddEscalation(risks, recommendations);

        // OrderByDescending is a stable sort. On equal benefit, items keep the insertion order:
        // bottleneck, then SLA, then escalation.
        return new RecommendationResult(
            recommendations
                .OrderByDescending(rec => rec.ExpectedBenefitHours)
                .ToList());
    }

    // Рекомендация 1: разгрузить самый загруженный этап к финишу (ремонтную зону).
    private static void AddBottleneckRelief(
        ForwardForecastResult forecast,
        IReadOnlyList<CaseRisk> risks,
        List<Recommendation> output)
    {
        var bottleneck = forecast.EmergingBottleneck;
        if (bottleneck is null)
        {
            return;
        }

        var stage = forecast.Stages.FirstOrDefault(item => item.Activity == bottleneck);
        // A bottleneck name with no matching stage is skipped rather than reported with unknown
        // hours.
        if (stage is null || stage.HoursAtRisk < MinBenefitHours)
        {
            return;
        }

        // Picks cases sitting at the bottleneck by highest risk, with longer elapsed time breaking
        // ties.
        var topCases = risks
            .Where(risk => risk.CurrentActivity == bottleneck)
            .OrderByDescending(risk => risk.RiskScore)
            .ThenByDescending(risk => risk.ElapsedHours)
            .Take(MaxCases)
            .Select(risk => risk.CaseId)
            .ToList();

        output.Add(new Recommendation(
            Key: "bottleneck-relief:" + bottleneck,
            Type: "bottleneck-relief",
            TargetActivity: bottleneck,
            Title: "Разгрузить узкое место «" + bottleneck + "»",
            Rationale:
                $"На этапе «{bottleneck}» застряли {stage.OpenCases} кейсов (~{Round(stage.HoursAtRisk)} ч под риском). " +
                $"Перераспределите исполнителей или добавьте мощность.",
            ExpectedBenefitHours: stage.HoursAtRisk,
            AffectedCases: topCases,
            Evidence: new List<ValueEvidenceItem>
            {
                new("Этап", bottleneck),
                new("Кейсов на этапе", stage.OpenCases.ToString()),
                new("Часов под риском", $"{Round(stage.HoursAtRisk)} ч")
            }));
    }

    // Рекомендация 2: кейсы на грани нарушения SLA — приоритизировать.
    private static void AddSlaPrevention(
        IReadOnlyList<CaseRisk> risks,
        double? slaHours,
        List<Recommendation> output)
    {
        if (slaHours is not { } sla)
        {
            return;
        }

        // Already breached cases are left to AddEscalation. The test is strict, so a P50 exactly
        // equal to the SLA is not counted.
        var atRisk = risks.Where(risk => !risk.AlreadyBreached && risk.PredictedTotalHoursP50 > sla).ToList();
        if (atRisk.Count == 0)
        {
            return;
        }

        // The excess is summed and rounded before the threshold check. With SLA 10 and P50 values
        // 12.34 and 10.2, the excess is 2.34 + 0.2 = 2.54, which rounds to 2.5 and passes. A raw
        // sum of 0.46 rounds to 0.5 and also passes.
        var saved = Round(atRisk.Sum(risk => risk.PredictedTotalHoursP50 - sla));
        if (saved < MinBenefitHours)
        {
            return;
        }

        var topCases = atRisk
            .OrderByDescending(risk => risk.RiskScore)
            .ThenByDescending(risk => risk.PredictedTotalHoursP50 - sla)
            .Take(MaxCases)
            .Select(risk => risk.CaseId)
            .ToList();

        output.Add(new Recommendation(
            Key: "sla-prevention",
            Type: "sla-prevention",
            TargetActivity: string.Empty,
            Title: "Приоритизировать кейсы на грани нарушения SLA",
            Rationale:
                $"{atRisk.Count} кейсов ещё не нарушили SLA, но нарушат по прогнозу. " +
                $"Вмешательство сейчас их спасёт.",
            ExpectedBenefitHours: saved,
            AffectedCases: topCases,
            Evidence: new List<ValueEvidenceItem>
            {
                new("Спасаемых кейсов", atRisk.Count.ToString()),
                new("Порог SLA", $"{Round(sla)} ч"),
                new("Суммарное превышение по прогнозу", $"{saved} ч")
            }));
    }

    // Рекомендация 3: уже просроченные SLA — эскалировать их в одном месте.
    private static void AddEscalation(IReadOnlyList<CaseRisk> risks, List<Recommendation> output)
    {
        var breached = risks.Where(risk => risk.AlreadyBreached).ToList();
        if (breached.Count == 0)
        {
            return;
        }

        // The activity with the most breached cases wins, and ties go to the ordinally smallest
        // name. With A:3 and B:3, A is chosen, so the result is deterministic.
        var dominantActivity = breached
            .GroupBy(risk => risk.CurrentActivity)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .First();

        // Benefit counts only the remaining P50 hours of the dominant activity's cases, not of all
        // breached cases.
        var remainingHours = Round(dominantActivity.Sum(risk => risk.PredictedRemainingHoursP50));

        var topCases = dominantActivity
            .OrderByDescending(risk => risk.ElapsedHours)
            .Take(MaxCases)
            .Select(risk => risk.CaseId)
            .ToList();

        output.Add(new Recommendation(
            Key: "escalation",
            Type: "escalation",
            TargetActivity: dominantActivity.Key,
            Title: "Эскалировать просроченные кейсы",
            Rationale:
                $"{breached.Count} кейсов уже просрочили SLA; больше всего — на «{dominantActivity.Key}» " +
                $"({dominantActivity.Count()}). Эскалируйте для разбора и разблокировки.",
            ExpectedBenefitHours: remainingHours,
            AffectedCases: topCases,
            Evidence: new List<ValueEvidenceItem>
            {
                new("Просроченных всего", breached.Count.ToString()),
                new("Самый проблемный этап", $"{dominantActivity.Key} ({dominantActivity.Count()})")
            }));
    }

    /// <summary>
    /// Math.Round with no mode argument rounds midpoints to even, so a value that is exactly
    /// halfway goes to the even neighbour.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 1);
}
