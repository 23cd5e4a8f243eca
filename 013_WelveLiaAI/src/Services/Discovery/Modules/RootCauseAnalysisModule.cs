/*
 * Derives ranked root causes for conformance deviations from data held in the discovery context
 * and stores them under rca.rootCauses. ProcessAsync requires conformance.deviations. It then runs
 * three independent heuristics, each appending to one shared list: repeated deviation clusters,
 * overlap with the slowest activities from mining.performanceAnalysis, and weekday peaks based on
 * case start times from mining.traces. Each heuristic is wrapped so that a failure is logged and
 * the others still contribute, while cancellation propagates. The list is sorted by confidence,
 * highest first, before it is stored, and no signals are returned.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Discovery;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Определение корневых причин (root cause analysis) для отклонений процесса.
/// Использует существующие данные из контекста:
/// - mining.performanceAnalysis: bottleneck'и, распределения задержек
/// - conformance.deviations: отклонения от модели
/// - mining.traces: временные метки кейсов
/// 
/// Выходные данные: список RootCause с evidence, confidence и кластеризацией.
/// </summary>
public sealed class RootCauseAnalysisModule(
    Microsoft.Extensions.Logging.ILogger<RootCauseAnalysisModule> logger) : IDiscoveryModule
{
    public string Name => "RootCauseAnalysis";
    public string Purpose => "Определить корневые причины отклонений процесса";
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];
    public IReadOnlyList<string> Produces => [];

    public Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Собираем данные из существующих модулей
        var deviations = context.Get<IReadOnlyList<ConformanceDeviation>>("conformance.deviations");

        if (deviations is null || deviations.Count == 0)
        {
            logger.LogInformation("RCA: нет данных conformance, пропускаем анализ");
            // The key is written even here, as an empty array, so a reader of rca.rootCauses gets
            // an empty list rather than nothing.
            context.Set<IReadOnlyList<RootCause>>("rca.rootCauses", Array.Empty<RootCause>());
            return Task.FromResult<IReadOnlyList<Signal>>([]);
        }

        var rootCauses = new List<RootCause>();

        // 1. Анализ девиаций — кластеризация по типу и частоте
        try
        {
            // The shared list is filled in place, so a heuristic that throws partway keeps the
            // entries it added before the exception.
            AnalyzeDeviationClusters(deviations, rootCauses);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "RCA: ошибка в кластеризации девиаций");
        }

        // 2. Анализ bottleneck'ов — корреляция с девиациями
        try
        {
            // Missing performance data skips only this heuristic; the cluster and temporal steps
            // still run.
            var performance = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");
            if (performance is not null)
                AnalyzeBottleneckCorrelation(deviations, performance, rootCauses);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "RCA: ошибка в корреляции с bottleneck'ами");
        }

        // 3. Temporal rule mining — пики девиаций по дням недели
        try
        {
            var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
            if (traces is not null && traces.Count > 0)
                AnalyzeTemporalPatterns(deviations, traces, rootCauses);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "RCA: ошибка в анализе временных паттернов");
        }

        // Сортируем по confidence
        rootCauses.Sort((first, second) => second.Confidence.CompareTo(first.Confidence));

        context.Set<IReadOnlyList<RootCause>>("rca.rootCauses", rootCauses);

        logger.LogInformation(
            "RCA: найдено {Count} корневых причин из {DeviationCount} девиаций",
            rootCauses.Count, deviations.Count);

        return Task.FromResult<IReadOnlyList<Signal>>([]);
    }

    /// <summary>
    /// Кластерный анализ девиаций: группируем по типу и шагу, ищем повторяющиеся паттерны.
    /// </summary>
    private static void AnalyzeDeviationClusters(
        IReadOnlyList<ConformanceDeviation> deviations,
        List<RootCause> rootCauses)
    {
        // Группируем по комбинации типа и шага
        var clusters = deviations
            .GroupBy(deviation => (deviation.DeviationType, Activity: deviation.ExpectedActivity ?? deviation.ActualActivity ?? "unknown"))
            .Select(group => new
            {
                group.Key.DeviationType,
                group.Key.Activity,
                Count = group.Count(),
                AffectedCases = group.Select(deviation => deviation.CaseId).Distinct().Count()
            })
            .Where(cluster => cluster.Count >= 2) // только повторяющиеся
            .OrderByDescending(cluster => cluster.Count)
            .Take(10);

        // The query is lazy and runs here. Deviations are grouped by type and by ExpectedActivity,
        // falling back to ActualActivity and then to "unknown". Groups with fewer than two
        // occurrences are dropped, and at most the ten largest are kept.
        foreach (var cluster in clusters)
        {
            // Calculate confidence based on frequency ratio
            var confidence = Math.Min(1.0, cluster.Count / 10.0); // max confidence at 10+ occurrences

            // Confidence is occurrences / 10 capped at 1.0, so 4 occurrences give 0.4 and 10 or
            // more give 1.0. AffectedCases counts distinct case ids and can be lower than Count
            // when one case repeats the deviation.
            rootCauses.Add(new RootCause(
                Category: "deviation_cluster",
                Title: $"Повторяющееся отклонение: {cluster.DeviationType} на {cluster.Activity}",
                Description: $"Отклонение типа '{cluster.DeviationType}' на шаге '{cluster.Activity}' встречается в {cluster.AffectedCases} кейсах ({cluster.Count} раз)",
                Confidence: confidence,
                RelatedActivity: cluster.Activity,
                Evidence: new RootCauseEvidence(
                    AffectedCases: cluster.AffectedCases,
                    TotalOccurrences: cluster.Count,
                    CorrelationScore: null,
                    BottleneckActivity: null,
                    TopActivities: null)));
        }
    }

    /// <summary>
    /// Корреляция девиаций с bottleneck'ами: если девиации происходят на
    /// медленных шагах, указываем на это как возможную причину.
    /// </summary>
    private static void AnalyzeBottleneckCorrelation(
        IReadOnlyList<ConformanceDeviation> deviations,
        PerformanceAnalysisResult performanceAnalysis,
        List<RootCause> rootCauses)
    {
        // Without per-activity performance there are no bottleneck candidates, so no cause is
        // added.
        if (performanceAnalysis.ActivityPerformances.Count == 0)
            return;

        // Берём топ-3 шага по времени выполнения как потенциальные bottleneck'и
        var topActivities = performanceAnalysis.ActivityPerformances
            .OrderByDescending(performance => performance.AvgSojournTime)
            .Take(3)
            .Select(performance => performance.Activity)
            .ToHashSet();

        // Найдём девиации, которые происходят на этих шагах
        var bottleneckDeviations = deviations
            .Where(deviation => topActivities.Contains(deviation.ExpectedActivity)
                              || topActivities.Contains(deviation.ActualActivity ?? string.Empty))
            .ToList();

        // The candidates are the three activities with the highest AvgSojournTime. A deviation
        // counts if either its expected or its actual activity is among them; if none match, no
        // cause is added.
        if (bottleneckDeviations.Count == 0)
            return;

        var affectedCases = bottleneckDeviations.Select(deviation => deviation.CaseId).Distinct().Count();
        // The score is the share of all deviations that hit a candidate: 15 of 50 gives 0.3, shown
        // as 30% and doubled to a confidence of 0.6, so a share of half or more reaches 1.0.
        var correlationScore = (double)bottleneckDeviations.Count / deviations.Count;

        // RelatedActivity and BottleneckActivity both take whichever element the set enumerates
        // first.
        rootCauses.Add(new RootCause(
            Category: "bottleneck_correlation",
            Title: $"Девиации коррелируют с bottleneck шагами",
            Description: $"{bottleneckDeviations.Count} девиаций ({correlationScore:P0}) связаны с bottleneck activities: {string.Join(", ", topActivities)}",
            Confidence: Math.Min(1.0, correlationScore * 2.0),
            RelatedActivity: topActivities.First(),
            Evidence: new RootCauseEvidence(
                AffectedCases: affectedCases,
                TotalOccurrences: bottleneckDeviations.Count,
                CorrelationScore: correlationScore,
                BottleneckActivity: topActivities.First(),
                TopActivities: topActivities.ToList())));
    }

    /// <summary>
    /// Temporal rule mining: ищем дни недели с аномально высоким процентом девиаций.
    /// Если в какой-то день выше среднего в 2+ раза — сигнал временной причины.
    /// </summary>
    private static void AnalyzeTemporalPatterns(
        IReadOnlyList<ConformanceDeviation> deviations,
        IReadOnlyList<EventTrace> traces,
        List<RootCause> rootCauses)
    {
        // Строим словарь: caseId → первый timestamp трейса
        var caseTimestamps = new Dictionary<string, DateTime>();
        // Each case is keyed by its earliest event time. A trace with no events is skipped, and a
        // repeated CaseId keeps the value from the later trace.
        foreach (var trace in traces)
        {
            var firstEvent = trace.Events.MinBy(eventItem => eventItem.Timestamp);
            if (firstEvent is not null)
                caseTimestamps[trace.CaseId] = firstEvent.Timestamp;
        }

        // Группируем девиации по дню недели (только те, у которых есть timestamp)
        var dayOfWeekDeviations = deviations
            .Where(deviation => caseTimestamps.ContainsKey(deviation.CaseId))
            .GroupBy(deviation => caseTimestamps[deviation.CaseId].DayOfWeek)
            .Select(group => new { Day = group.Key, Count = group.Count() })
            .OrderByDescending(entry => entry.Count)
            .ToList();

        // Deviations whose case has no timestamp are ignored. Fewer than two weekdays with
        // deviations leave no baseline to compare against.
        if (dayOfWeekDeviations.Count < 2)
            return;

        var topDay = dayOfWeekDeviations[0];
        // The mean covers only weekdays that have deviations, not all seven.
        var meanCount = dayOfWeekDeviations.Average(entry => entry.Count);

        // The peak must be at least twice that mean and must hold at least three deviations. For
        // example, counts of 9, 2 and 1 give a mean of 4; 9 ≥ 8, so the rule fires.
        if (topDay.Count >= meanCount * 2.0 && topDay.Count >= 3)
        {
            // Affected cases are recounted from all deviations on the peak weekday, counting each
            // case id once.
            var affectedCases = deviations
                .Where(deviation => caseTimestamps.TryGetValue(deviation.CaseId, out var timestamp) && timestamp.DayOfWeek == topDay.Day)
                .Select(deviation => deviation.CaseId)
                .Distinct()
                .Count();

            // Confidence is (ratio − 1) / 2 capped at 1.0; in the example the ratio is 2.25,
            // giving 0.625. Passing the threshold requires a ratio of at least 2, so confidence
            // here is never below 0.5.
            rootCauses.Add(new RootCause(
                Category: "temporal_pattern",
                Title: $"Пик девиаций: {topDay.Day}",
                Description: $"В {topDay.Day} происходит {topDay.Count} девиаций (среднее: {meanCount:F1}). Возможная причина: нагрузка, смена персонала",
                Confidence: Math.Min(1.0, (topDay.Count / meanCount - 1.0) / 2.0),
                RelatedActivity: null,
                Evidence: new RootCauseEvidence(
                    AffectedCases: affectedCases,
                    TotalOccurrences: topDay.Count,
                    CorrelationScore: topDay.Count / meanCount,
                    BottleneckActivity: null,
                    TopActivities: null)));
        }
    }
}
