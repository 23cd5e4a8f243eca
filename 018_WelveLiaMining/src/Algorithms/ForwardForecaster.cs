using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Прогноз потока на горизонт: живые кейсы с их текущей точкой и остаточным временем (кейсы,
/// не закроющиеся к горизонту, и нарушающие SLA) сгруппированные по текущей активности как
/// узким местам, плюс ожидаемую пропускную за горизонт из исторической скорости закрытия.
/// Консервативная точечная экстраполяция по медианной оценке остатка (P50), не вымышленная.
/// </summary>
public static class ForwardForecaster
{
    private const double HoursPerDay = 24;
    private const int MinThroughputPeriods = 2;

    /// <summary>
    /// Прогноз потока по живым кейсам с их остатками: кейсы, не закроющиеся к горизонту, нарушающие
    /// SLA и предположительные узкие места. <paramref name="throughput"/> — исторические закрытия в
    /// периодах, чтобы оценить пропускную за горизонт. Без живых кейсов возвращает пустой результат.
    /// </summary>
    public static ForwardForecastResult Forecast(
        IReadOnlyList<CaseRisk> runningRisks,
        IReadOnlyList<ThroughputEntry> throughput,
        double? slaHours,
        int horizonDays)
    {
        if (runningRisks == null || runningRisks.Count == 0)
        {
            return ForwardForecastResult.Empty;
        }

        // Ties are broken by open cases, then by ordinal name, so the order is deterministic and
        // stages[0] is the worst stage.
        var stages = runningRisks
            .GroupBy(risk => risk.CurrentActivity)
            .Select(group => new StageForecast(
                group.Key,
                group.Count(),
                Round(group.Sum(risk => risk.PredictedRemainingHoursP50)),
                group.Count(risk => risk.RiskLevel == "high"),
                group.Count(risk => IsBreach(risk, slaHours)),
                Round(group.Sum(risk => CaseHoursAtRisk(risk, slaHours)))))
            .OrderByDescending(stage => stage.HoursAtRisk)
            .ThenByDescending(stage => stage.OpenCases)
            .ThenBy(stage => stage.Activity, StringComparer.Ordinal)
            .ToList();

        // The total is rounded once from unrounded values, so it can differ slightly from the sum
        // of the rounded stage values.
        var hoursAtRiskTotal = Round(runningRisks.Sum(risk => CaseHoursAtRisk(risk, slaHours)));
        var casesAtBreach = runningRisks.Count(risk => IsBreach(risk, slaHours));
        var horizonHours = horizonDays * HoursPerDay;
        // Strictly greater: a case whose P50 remaining equals the horizon counts as closing in
        // time.
        var notClosingWithinHorizon = runningRisks.Count(risk => risk.PredictedRemainingHoursP50 > horizonHours);
        var worstStage = stages.Count > 0 ? stages[0].Activity : null;
        var expectedCompletions = ForecastCompletions(throughput, horizonDays);

        var drivers = new List<ValueEvidenceItem>
        {
            new ValueEvidenceItem("Горизонт", $"{horizonDays} дн."),
            new ValueEvidenceItem("Живых кейсов", runningRisks.Count.ToString()),
            new ValueEvidenceItem("Часов под риском впереди", $"{hoursAtRiskTotal} ч"),
        };

        // Without an SLA, casesAtBreach is always 0, so the line is left out.
        if (slaHours is double sla)
        {
            drivers.Add(new ValueEvidenceItem("Нарушат SLA", $"{casesAtBreach} (порог {Round(sla)} ч)"));
        }

        if (worstStage != null)
        {
            drivers.Add(new ValueEvidenceItem("Узкое место", worstStage));
        }

        drivers.Add(new ValueEvidenceItem("Не закроются за горизонт", notClosingWithinHorizon.ToString()));
        drivers.Add(expectedCompletions is int completions
            ? new ValueEvidenceItem("Ожидаемая пропускная за горизонт", $"~{completions} кейсов")
            : new ValueEvidenceItem("Ожидаемая пропускная за горизонт", "нет истории для оценки"));

        return new ForwardForecastResult(
            horizonDays,
            runningRisks.Count,
            casesAtBreach,
            hoursAtRiskTotal,
            expectedCompletions,
            notClosingWithinHorizon,
            worstStage,
            stages,
            drivers);
    }

    private static double CaseHoursAtRisk(CaseRisk risk, double? slaHours)
    {
        if (slaHours is double sla)
        {
            // Hours at risk are the P50 total beyond the SLA. Example: 30 h total against a 24 h
            // SLA gives 6 h. Without an SLA, only cases whose level is exactly "high" contribute
            // their whole remaining hours.
            return Math.Max(0, risk.PredictedTotalHoursP50 - sla);
        }

        return risk.RiskLevel == "high" ? risk.PredictedRemainingHoursP50 : 0;
    }

    private static bool IsBreach(CaseRisk risk, double? slaHours)
    {
        return slaHours is double sla
            && (risk.AlreadyBreached || risk.PredictedTotalHoursP50 > sla);
    }

    /// <summary>
    /// Ожидаемая пропускная за горизонт: средняя скорость закрытия по истории,
    /// экстраполированная на горизонт, или <c>null</c>, когда истории ноль/слишком мало для
    /// оценки.
    /// </summary>
    private static int? ForecastCompletions(IReadOnlyList<ThroughputEntry> throughput, int horizonDays)
    {
        // With fewer than two entries, no rate is estimated and the drivers show that there is no
        // history.
        if (throughput == null || throughput.Count < MinThroughputPeriods)
        {
            return null;
        }

        var firstDay = throughput.Min(entry => entry.PeriodStart.DayNumber);
        var lastDay = throughput.Max(entry => entry.PeriodStart.DayNumber);
        // The span is counted in calendar days from the earliest to the latest PeriodStart,
        // inclusive, and the rate is multiplied by horizonDays, so it acts as a per-day rate.
        // Example: starts on days 10 and 16 with 21 completions give 7 days and 3 per day, or 15
        // over a 5-day horizon.
        var periodCount = Math.Max(1, lastDay - firstDay + 1);
        var averagePerPeriod = throughput.Sum(entry => entry.CompletedCases) / (double)periodCount;
        // Math.Round rounds halves to even here, so 2.5 becomes 2.
        return (int)Math.Round(averagePerPeriod * horizonDays);
    }

    private static double Round(double value) => Math.Round(value, 1);
}
