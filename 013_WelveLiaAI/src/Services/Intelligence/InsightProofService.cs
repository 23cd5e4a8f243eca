/*
 * Builds a proof dossier for a process-mining insight by re-checking its claim against data for a
 * chosen time window, using deterministic metrics only. BuildAsync first derives the subject
 * activity: either a single activity name or, for a "->"-separated variant path, its most repeated
 * step. DetectKind then picks drift, rework or bottleneck from that activity and from keywords in
 * the insight text and evidence JSON, and the matching builder runs. The bottleneck and rework
 * builders query the metric service for the same window and activity filter and collect facts with
 * statuses, top contributing cases, charts and an optional value impact taken from the latest
 * pipeline run. The drift builder instead compares two periods through the DFG compare service.
 * Each builder folds its fact statuses into a verdict and a summary and returns through Finish; a
 * DateTime.UnixEpoch start is treated throughout as "no window start given".
 */
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Metrics;
using WelveLia.Mining.Models;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Сборка доказательства находки: заявленное в гипотезе ↔ наблюдаемое сейчас
/// на выбранном окне. Только аналитическая основа (детерминированные метрики).
/// </summary>
public sealed class InsightProofService : IInsightProofService
{
    /// <summary>
    /// Serves every window query in the bottleneck and rework builders and the weekly trend charts;
    /// the drift builder does not use it.
    /// </summary>
    private readonly IProcessMetricService metricService;
    /// <summary>
    /// Used only for read-only queries (AsNoTracking): the process reference period and the latest
    /// pipeline run that has value results.
    /// </summary>
    private readonly AiDbContext dbContext;
    /// <summary>
    /// Used only by the drift builder to diff the process graph of a baseline period against a
    /// candidate period.
    /// </summary>
    private readonly IDfgCompareService dfgCompareService;
    private readonly ILogger<InsightProofService> logger;

    /// <summary>Доля от заявленного значения, ниже которой — «Ослабла».</summary>
    private const double WeakenedRatio = 0.7;

    /// <summary>Доля от заявленного значения, ниже которой — «Не подтверждается».</summary>
    private const double FailedRatio = 0.3;

    /// <summary>Топ-N кейсов-участников в досье.</summary>
    private const int ContributorsTopN = 10;

    /// <summary>Длина окна дрейфа в днях, когда начало окна не задано.</summary>
    private const int DriftFallbackDays = 60;

    /// <summary>Создаёт сервис доказательств.</summary>
    public InsightProofService(
        IProcessMetricService metricService,
        AiDbContext dbContext,
        IDfgCompareService dfgCompareService,
        ILogger<InsightProofService> logger)
    {
        this.metricService = metricService;
        this.dbContext = dbContext;
        this.dfgCompareService = dfgCompareService;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<InsightProofDossier> BuildAsync(
        PigInsight insight,
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        // Для находок уровня процесса субъект — путь варианта или имя активности.
        string? relatedActivity = insight.Surface == "Process" ? insight.RelatedEntityId : null;
        // Yields null unless the subject contains "->" and splits into at least two non-empty
        // steps. For any surface other than "Process", relatedActivity is already null, so
        // variantSteps is null too.
        IReadOnlyList<string>? variantSteps = ParseVariantPath(relatedActivity);
        // Повторяющиеся активности пути (сначала частые).
        List<string>? variantRepeatedSteps = variantSteps is null
            ? null
            : variantSteps.GroupBy(step => step).Where(group => group.Count() > 1).OrderByDescending(group => group.Count()).Select(group => group.Key).ToList();
        // Для варианта проверяемая активность — первый повторяющийся шаг.
        string? activity = variantSteps is null
            ? relatedActivity
            : variantRepeatedSteps is { Count: > 0 } ? variantRepeatedSteps.FirstOrDefault() : null;
        // Example: for the path "A -> B -> A -> C -> B -> B", the groups are A:2 and B:3, so the
        // repeated steps are [B, A] and the checked activity is B. Ties keep first-appearance
        // order, because GroupBy and OrderByDescending preserve order. A variant with no repeats
        // leaves activity null, so DetectKind can only return Drift or Unknown.
        bool isVariantWithRepeats = variantRepeatedSteps is { Count: > 0 };

        // The variant's repeated steps reach the rework builder only when the variant really had
        // repeats, so its graph spec can highlight all of them. Unknown, or a kind without an
        // activity, falls to the default dossier: Unknown verdict, no facts, no graph spec, no
        // value impact.
        return DetectKind(insight, activity, isVariantWithRepeats) switch
        {
            // Дрейф проверяется сравнением окон (DFG) — для него сбор активности не нужен.
            ProofKind.Drift => await BuildDriftDossierAsync(insight, businessProcessId, fromUtc, toUtc, cancellationToken),
            ProofKind.Rework when activity is not null => await BuildReworkDossierAsync(insight, businessProcessId, activity, fromUtc, toUtc, cancellationToken, isVariantWithRepeats ? variantRepeatedSteps : null),
            ProofKind.Bottleneck when activity is not null => await BuildBottleneckDossierAsync(insight, businessProcessId, activity, fromUtc, toUtc, cancellationToken),
            _ => new InsightProofDossier(
                insight.Id,
                ProofVerdict.Unknown,
                "Для этого типа находки автоматическое доказательство пока не реализовано",
                Array.Empty<ProofFact>(),
                Array.Empty<ProofContributor>(),
                null,
                null,
                DateTime.UtcNow,
                fromUtc,
                toUtc,
                Array.Empty<ProofChart>()),
        };
    }

    /// <summary>
    /// Определение вида доказательства по тексту и уликам находки. Вариант с повторами — всегда rework;
    /// без активности — дрейф по тексту или drift-уликам; с активностью — rework по ключевым словам,
    /// иначе узкое место.
    /// </summary>
    private static ProofKind DetectKind(PigInsight insight, string? activity, bool isVariantWithRepeats)
    {
        // A variant with repeated steps short-circuits here, so its text and evidence are never
        // inspected.
        if (isVariantWithRepeats)
        {
            return ProofKind.Rework;
        }

        // Category, title and description are joined into one string so that a single keyword scan
        // covers all three; a null part interpolates as empty.
        string text = $"{insight.Category} {insight.Title} {insight.Description}";
        bool isDrift =
            text.Contains("дрейф", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("drift", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("нестабильност", StringComparison.OrdinalIgnoreCase);
        // This is a plain ordinal substring search for the quoted key "drift" anywhere in the
        // evidence JSON, with no parsing; null evidence gives false.
        bool driftEvidence = insight.EvidenceJson?.Contains("\"drift\"", StringComparison.Ordinal) == true;

        // Drift is chosen only when there is no activity. An activity-level insight that mentions
        // drift is therefore still checked as rework or as a bottleneck.
        if (activity is null && (isDrift || driftEvidence))
        {
            return ProofKind.Drift;
        }

        // No activity and no drift signal means no check can be built, so the caller returns the
        // default dossier.
        if (activity is null)
        {
            return ProofKind.Unknown;
        }

        // Keyword stems are matched case-insensitively. An insight with an activity but none of
        // these stems is treated as a bottleneck, which makes bottleneck the default.
        bool isRework =
            text.Contains("повтор", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("циклич", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("rework", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("дублиру", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("доработ", StringComparison.OrdinalIgnoreCase);
        return isRework ? ProofKind.Rework : ProofKind.Bottleneck;
    }

    /// <summary>Доказательство узкого места: активность, её среднее время шага, концентрация задержки.</summary>
    private async Task<InsightProofDossier> BuildBottleneckDossierAsync(
        PigInsight insight,
        Guid businessProcessId,
        string activity,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        // Yields null when the evidence is missing, unparseable or lacks a numeric value; in that
        // case the average-time fact is shown without a claimed value and cannot affect the
        // verdict.
        double? claimedAvgMinutes = ReadClaimedAvgMinutes(insight.EvidenceJson);

        List<ProofFact> facts = new();
        List<ProofContributor> contributors = new();

        // Restricts queries to the one activity. It is reused by every query below except the
        // median ranking, which has to see all activities.
        MetricFilter[] activityFilter = [new MetricFilter(MetricFilterField.Activity, [activity])];

        // The local factory fixes the window and the "Case" argument for every query. topN is set
        // only for the contributor query.
        MetricQuerySpec Spec(ProcessMeasure measure, ProcessDimension dimension, IReadOnlyList<MetricFilter>? filters = null, int? topN = null) =>
            new(measure, dimension, filters ?? Array.Empty<MetricFilter>(), fromUtc, toUtc, "Case", topN);

        // When the window start is UnixEpoch, both bounds are left null, the end included. The
        // graph highlights only the checked activity, tagged "bottleneck".
        GraphProofSpec Bottleneck() => new(
            fromUtc == DateTime.UnixEpoch ? null : fromUtc,
            fromUtc == DateTime.UnixEpoch ? null : toUtc,
            [activity],
            "bottleneck");

        // Срез окна: кейсы через активность — без них гипотезу проверить нельзя.
        MetricResult casesResult = await metricService.QueryAsync(
            businessProcessId,
            Spec(ProcessMeasure.CaseCount, ProcessDimension.None, activityFilter),
            cancellationToken);
        // An empty result is read as zero cases.
        double activityCaseCount = casesResult.Rows.Count > 0 ? casesResult.Rows[0].Value : 0;
        // Without cases in the window, nothing else can be measured. The method returns
        // NotConfirmed with one Failed fact and no contributors, value impact or charts.
        if (activityCaseCount <= 0)
        {
            facts.Add(new ProofFact(
                $"Кейсы через «{activity}»", null,
                $"{0} — активность не встречается в окне",
                ProofFactStatus.Failed, casesResult.Provenance));

            return Finish(insight, ProofVerdict.NotConfirmed,
                $"На выбранном окне активность «{activity}» не встречается — гипотеза не подтверждается",
                facts, contributors, null, Bottleneck(), fromUtc, toUtc);
        }

        // Info facts never influence the verdict; only Holds, Weakened and Failed do.
        facts.Add(new ProofFact(
            $"Кейсы через «{activity}»", null,
            $"{activityCaseCount:0}",
            ProofFactStatus.Info, casesResult.Provenance));

        // Среднее время шага против заявленного в уликах находки.
        MetricResult avgResult = await metricService.QueryAsync(
            businessProcessId, Spec(ProcessMeasure.SojournAvgMinutes, ProcessDimension.None, activityFilter), cancellationToken);
        // No rows give 0 minutes. Against a positive claim this means a ratio of 0 and a Failed
        // status.
        double observedAvgMinutes = avgResult.Rows.Count > 0 ? avgResult.Rows[0].Value : 0;
        ProofFactStatus avgStatus = ProofFactStatus.Info;
        // Example with a claim of 100 min: observed 80 gives a ratio of 0.8, which is Holds; 50
        // gives 0.5, Weakened; 20 gives 0.2, Failed. A missing claim, or a claim of zero or less,
        // leaves the status at Info.
        if (claimedAvgMinutes is { } claimed && claimed > 0)
        {
            double ratio = observedAvgMinutes / claimed;
            avgStatus = ratio >= WeakenedRatio
                ? ProofFactStatus.Holds
                : ratio >= FailedRatio ? ProofFactStatus.Weakened : ProofFactStatus.Failed;
        }
        facts.Add(new ProofFact(
            "Среднее время шага, мин",
            claimedAvgMinutes is { } claimedValue ? $"{claimedValue:0}" : null,
            $"{observedAvgMinutes:0}",
            avgStatus, avgResult.Provenance));

        // Место активности по медиане времени шага среди всех активностей окна.
        MetricResult medianByActivity = await metricService.QueryAsync(
            businessProcessId, Spec(ProcessMeasure.SojournMedianMinutes, ProcessDimension.Activity), cancellationToken);
        // The rank is the activity's index in the order the service returns its rows. No sorting
        // happens here, so the rank means only what that ordering means.
        List<MetricRow> ranked = medianByActivity.Rows.ToList();
        int rank = ranked.FindIndex(row => row.DimensionKey == activity);
        // Index 0–2 (#1 to #3) is Holds, index 3 or higher is Weakened. An activity missing from
        // the rows is Failed, which alone forces NotConfirmed.
        ProofFactStatus rankStatus = rank < 0
            ? ProofFactStatus.Failed
            : rank <= 2 ? ProofFactStatus.Holds : ProofFactStatus.Weakened;
        // The index is shown 1-based, e.g. index 4 of 12 rows reads "#5 из 12".
        facts.Add(new ProofFact(
            "Место по медиане времени шага", "топ-3 самых медленных",
            rank >= 0 ? $"#{rank + 1} из {ranked.Count}" : "вне списка",
            rankStatus, medianByActivity.Provenance));

        // The total sojourn minutes of the activity are the denominator for each contributor's
        // share.
        MetricResult sumResult = await metricService.QueryAsync(
            businessProcessId,
            Spec(ProcessMeasure.SojournSumMinutes, ProcessDimension.None, activityFilter),
            cancellationToken);
        double totalMinutes = sumResult.Rows.Count > 0 ? sumResult.Rows[0].Value : 0;

        // Концентрация — вклад кейсов в суммарную задержку активности.
        MetricResult casesByDuration = await metricService.QueryAsync(
            businessProcessId,
            Spec(ProcessMeasure.SojournSumMinutes, ProcessDimension.CaseId, activityFilter, topN: ContributorsTopN),
            cancellationToken);
        // With a total of zero or less, there are no contributors and no concentration fact, which
        // also avoids dividing by zero.
        if (totalMinutes > 0)
        {
            foreach (MetricRow row in casesByDuration.Rows)
            {
                if (row.DimensionKey is not null)
                {
                    // Share example: a total of 1000 min and a case with 250 min give 25%. Rows
                    // with a null case key are skipped.
                    contributors.Add(new ProofContributor(row.DimensionKey, row.Value, row.Value / totalMinutes * 100.0));
                }
            }

            // The sum covers only the top-N cases, e.g. 10 cases with 600 of 1000 min read as "10
            // кейсов дают 60%".
            double sharePercent = contributors.Sum(contributor => contributor.SharePercent);
            facts.Add(new ProofFact(
                "Концентрация задержки", null,
                $"{contributors.Count} кейсов дают {sharePercent:0}% всей задержки шага",
                ProofFactStatus.Info, casesByDuration.Provenance));
        }

        // Value impact is optional and never affects the verdict; failures inside end up as null.
        ProofValueImpact? valueImpact = await TryReadValueImpactAsync(businessProcessId, activity, cancellationToken);

        List<ProofChart> charts = new();
        // Up to eight activities are taken in ranking order, each rounded to one decimal. A bar
        // chart is added only with at least two points.
        List<ProofChartPoint> medianChartPoints = ranked
            .Where(row => row.DimensionKey is not null)
            .Take(8)
            .Select(row => new ProofChartPoint(row.DimensionKey ?? string.Empty, Math.Round(row.Value, 1)))
            .ToList();
        if (medianChartPoints.Count >= 2)
        {
            charts.Add(new ProofChart(
                "Медиана времени шага по активностям", "bar", "мин", medianChartPoints, medianByActivity.Provenance));
        }

        // A weekly trend of the activity's median; it is added only when at least two weeks have
        // data.
        ProofChart? weeklyTrendChart = await TryBuildWeeklyTrendChartAsync(
            businessProcessId, ProcessMeasure.SojournMedianMinutes, $"Медиана «{activity}» по неделям", "мин", activity, fromUtc, toUtc, cancellationToken);
        if (weeklyTrendChart is not null)
        {
            charts.Add(weeklyTrendChart);
        }

        // Any Failed fact gives NotConfirmed, otherwise any Weakened fact gives Weakened,
        // otherwise Confirmed. Past the early exit, only the average-time and rank facts can carry
        // such statuses.
        ProofVerdict verdict = facts.Any(fact => fact.Status == ProofFactStatus.Failed)
            ? ProofVerdict.NotConfirmed
            : facts.Any(fact => fact.Status == ProofFactStatus.Weakened)
                ? ProofVerdict.Weakened
                : ProofVerdict.Confirmed;

        string summary = verdict switch
        {
            ProofVerdict.Confirmed =>
                $"Гипотеза подтверждается: «{activity}» держит заявленные показатели на живых данных",
            ProofVerdict.Weakened =>
                $"Гипотеза ослабла: показатели «{activity}» ниже заявленных на момент находки",
            _ =>
                $"Гипотеза не подтверждается на выбранном окне для «{activity}»",
        };

        // Unlike the early exit, this dossier carries contributors, value impact and charts.
        return Finish(insight, verdict, summary, facts, contributors, valueImpact, Bottleneck(), fromUtc, toUtc, charts);
    }

    /// <summary>
    /// Доказательство повторной обработки: доля кейсов с повтором активности и концентрация
    /// повторов по кейсам.
    /// </summary>
    private async Task<InsightProofDossier> BuildReworkDossierAsync(
        PigInsight insight,
        Guid businessProcessId,
        string activity,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? variantRepeatedSteps = null)
    {
        List<ProofFact> facts = new();
        List<ProofContributor> contributors = new();

        // Every query of this builder goes through Spec and so carries this filter, the
        // rework-rate query included.
        MetricFilter[] activityFilter = [new MetricFilter(MetricFilterField.Activity, [activity])];

        MetricQuerySpec Spec(ProcessMeasure measure, ProcessDimension dimension, int? topN = null) =>
            new(measure, dimension, activityFilter, fromUtc, toUtc, "Case", topN);

        // The graph highlights all repeated variant steps when there are any; otherwise it
        // highlights only the activity. Window bounds are null for a UnixEpoch start, as in the
        // bottleneck builder.
        GraphProofSpec Rework() => new(
            fromUtc == DateTime.UnixEpoch ? null : fromUtc,
            fromUtc == DateTime.UnixEpoch ? null : toUtc,
            variantRepeatedSteps is { Count: > 0 } ? variantRepeatedSteps.ToArray() : [activity],
            "rework");

        // This fact records where the hypothesis came from; it has no provenance and is Info, so
        // it does not affect the verdict.
        if (variantRepeatedSteps is { Count: > 0 })
        {
            facts.Add(new ProofFact(
                "Источник гипотезы", null,
                $"в варианте дублируются: {string.Join(", ", variantRepeatedSteps.Select(step => $"«{step}»"))}",
                ProofFactStatus.Info, null));
        }

        // Срез окна: в окне нет событий активности — гипотезу нельзя проверить вовсе.
        MetricResult casesResult = await metricService.QueryAsync(
            businessProcessId, Spec(ProcessMeasure.CaseCount, ProcessDimension.None), cancellationToken);
        // An empty result is read as zero cases.
        double activityCaseCount = casesResult.Rows.Count > 0 ? casesResult.Rows[0].Value : 0;
        // Same early exit as for bottlenecks: no cases in the window means NotConfirmed with no
        // contributors or charts.
        if (activityCaseCount <= 0)
        {
            facts.Add(new ProofFact(
                $"Кейсы через «{activity}»", null,
                $"{0} — активность не встречается в окне",
                ProofFactStatus.Failed, casesResult.Provenance));

            return Finish(insight, ProofVerdict.NotConfirmed,
                $"На выбранном окне активность «{activity}» не встречается — гипотеза не подтверждается",
                facts, contributors, null, Rework(), fromUtc, toUtc);
        }

        facts.Add(new ProofFact(
            $"Кейсы через «{activity}»", null,
            $"{activityCaseCount:0}",
            ProofFactStatus.Info, casesResult.Provenance));

        MetricResult reworkRateResult = await metricService.QueryAsync(
            businessProcessId, Spec(ProcessMeasure.ReworkRate, ProcessDimension.Activity), cancellationToken);
        // The rate is a fraction (0.05 = 5%), picked by an exact key match on the activity. A
        // missing row gives 0.
        double reworkRate = reworkRateResult.Rows.FirstOrDefault(row => row.DimensionKey == activity)?.Value ?? 0;

        // Example: 0 or less is Failed, 0.03 (3%) is Weakened, 0.12 (12%) is Holds.
        ProofFactStatus reworkRateStatus = reworkRate switch
        {
            <= 0 => ProofFactStatus.Failed,
            < 0.05 => ProofFactStatus.Weakened,
            _ => ProofFactStatus.Holds,
        };
        facts.Add(new ProofFact(
            $"Доля кейсов с повтором «{activity}»", "повторы есть",
            $"{reworkRate * 100.0:0.#}%",
            reworkRateStatus, reworkRateResult.Provenance));

        // Концентрация повторов — кейсы, в которых активность прошла более одного раза.
        MetricResult passesByCase = await metricService.QueryAsync(
            businessProcessId, Spec(ProcessMeasure.Frequency, ProcessDimension.CaseId, topN: 30), cancellationToken);
        // At most 30 cases are fetched by pass count. Only cases with two or more passes and a key
        // count as repeats, and the first ten in returned order are kept.
        List<MetricRow> repeatRows = passesByCase.Rows
            .Where(row => row.DimensionKey is not null && row.Value >= 2)
            .Take(ContributorsTopN)
            .ToList();
        // Excess passes are counted over all fetched rows with two or more passes. Example: passes
        // 4, 3 and 2 give an excess of 3+2+1 = 6, so the 4-pass case's share is 3/6 = 50%.
        double excessTotal = passesByCase.Rows.Where(row => row.Value >= 2).Sum(row => row.Value - 1);
        foreach (MetricRow row in repeatRows)
        {
            // A contributor's value is its raw pass count, while its share uses only the passes
            // beyond the first.
            contributors.Add(new ProofContributor(
                row.DimensionKey ?? string.Empty,
                row.Value,
                excessTotal > 0 ? Math.Max(0, row.Value - 1) / excessTotal * 100.0 : 0));
        }

        // The count reflects only the up to ten listed cases, not every repeated case in the
        // window.
        if (repeatRows.Count > 0)
        {
            facts.Add(new ProofFact(
                "Повторные кейсы", null,
                $"{repeatRows.Count} кейсов проходят «{activity}» по 2+ раза",
                ProofFactStatus.Info, passesByCase.Provenance));
        }

        ProofValueImpact? valueImpact = await TryReadValueImpactAsync(businessProcessId, activity, cancellationToken);

        List<ProofChart> charts = new();
        // The bar chart needs at least two repeat cases and plots raw pass counts.
        if (repeatRows.Count >= 2)
        {
            charts.Add(new ProofChart(
                $"Проходы «{activity}» по повторным кейсам", "bar", "проходы",
                repeatRows.Select(row => new ProofChartPoint(row.DimensionKey ?? string.Empty, row.Value)).ToList(),
                passesByCase.Provenance));
        }

        // The weekly trend here uses frequency, so it shows event counts per week.
        ProofChart? weeklyTrendChart = await TryBuildWeeklyTrendChartAsync(
            businessProcessId, ProcessMeasure.Frequency, $"Частота «{activity}» по неделям", "событий", activity, fromUtc, toUtc, cancellationToken);
        if (weeklyTrendChart is not null)
        {
            charts.Add(weeklyTrendChart);
        }

        // The verdict rests only on the rework-rate status; the count, contributor and source
        // facts are informational.
        ProofVerdict verdict = reworkRateStatus switch
        {
            ProofFactStatus.Weakened => ProofVerdict.Weakened,
            ProofFactStatus.Failed => ProofVerdict.NotConfirmed,
            _ => ProofVerdict.Confirmed,
        };

        string summary = verdict switch
        {
            ProofVerdict.Confirmed =>
                $"Гипотеза подтверждается: «{activity}» повторяется в {reworkRate * 100.0:0.#}% кейсов",
            ProofVerdict.Weakened =>
                $"Гипотеза ослабла: повторы «{activity}» редки ({reworkRate * 100.0:0.#}% кейсов)",
            _ =>
                $"Гипотеза не подтверждается: повторов «{activity}» на выбранном окне нет",
        };

        return Finish(insight, verdict, summary, facts, contributors, valueImpact, Rework(), fromUtc, toUtc, charts);
    }

    /// <summary>Путь варианта из субъекта находки (разделён "->"); null — субъект не вариант.</summary>
    private static IReadOnlyList<string>? ParseVariantPath(string? relatedEntity)
    {
        // A null subject, or one without "->", is not a variant.
        if (relatedEntity?.Contains("->", StringComparison.Ordinal) is not true)
        {
            return null;
        }

        // Entries are trimmed and empty pieces dropped. "A -> B" gives [A, B], while "A ->" gives
        // only [A] and so yields null.
        string[] steps = relatedEntity.Split("->", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return steps.Length >= 2 ? steps : null;
    }

    /// <summary>
    /// Доказательство дрейфа: структура текущего периода против эталонного периода процесса;
    /// если эталон не задан — вторая половина окна против первой. Улика «drift.structural» —
    /// заявленное значение.
    /// </summary>
    private async Task<InsightProofDossier> BuildDriftDossierAsync(
        PigInsight insight,
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        List<ProofFact> facts = new();
        List<ProofContributor> contributors = new();

        // The process's reference period is read without tracking; the result is null if the
        // process does not exist.
        var reference = await dbContext.BusinessProcesses.AsNoTracking()
            .Where(process => process.Id == businessProcessId)
            .Select(process => new { process.ReferencePeriodName, process.ReferencePeriodFromUtc, process.ReferencePeriodToUtc })
            .FirstOrDefaultAsync(cancellationToken);

        DateTime baselineFrom;
        DateTime baselineTo;
        DateTime candidateFrom;
        DateTime candidateTo;
        string comparisonLabel;
        // The reference period is used only when both of its bounds are set; otherwise the window
        // is split in half.
        if (reference?.ReferencePeriodFromUtc is DateTime referenceFrom && reference.ReferencePeriodToUtc is DateTime referenceTo)
        {
            baselineFrom = referenceFrom;
            baselineTo = referenceTo;
            // With no window start, the candidate period begins where the reference period ends.
            candidateFrom = fromUtc == DateTime.UnixEpoch ? referenceTo : fromUtc;
            candidateTo = toUtc;
            comparisonLabel = $"эталон «{reference.ReferencePeriodName}»";
        }
        else
        {
            // Example: with no start given and toUtc on day 60, windowStart is day 0 and the
            // middle is day 30. The baseline is then days 0–30 and the candidate days 30–60.
            DateTime windowStart = fromUtc == DateTime.UnixEpoch ? toUtc.AddDays(-DriftFallbackDays) : fromUtc;
            DateTime windowMiddle = windowStart + (toUtc - windowStart) / 2;
            baselineFrom = windowStart;
            baselineTo = windowMiddle;
            candidateFrom = windowMiddle;
            candidateTo = toUtc;
            comparisonLabel = "первая половина окна";
        }

        DfgCompareResult compare = await dfgCompareService.CompareAsync(
            businessProcessId,
            baselineFrom,
            baselineTo,
            candidateFrom,
            candidateTo,
            "Case",
            5_000_000,
            cancellationToken);

        // Only both sides being empty stops the check; with one empty side the comparison proceeds
        // and will likely show added or removed edges.
        if (compare.BaselineCaseCount == 0 && compare.CandidateCaseCount == 0)
        {
            facts.Add(new ProofFact("Кейсы в сравниваемых периодах", null, "0 — данных для проверки дрейфа нет", ProofFactStatus.Failed, null));
            return Finish(insight, ProofVerdict.NotConfirmed,
                "В сравниваемых периодах нет событий — дрейф проверить не на чём",
                facts, contributors, null, null, fromUtc, toUtc);
        }

        IReadOnlyList<DfgDiffEdge> edges = compare.Diff.Edges;
        int addedEdges = edges.Count(edge => edge.Status == DfgDiffStatus.Added);
        int removedEdges = edges.Count(edge => edge.Status == DfgDiffStatus.Removed);
        // Example: 20 diff edges with 3 added and 1 removed give 0.2, which is Holds. One added of
        // 20 gives 0.05, Weakened, and none changed gives Failed. Edges of any other status count
        // only in the denominator.
        double changedShare = edges.Count > 0 ? (double)(addedEdges + removedEdges) / edges.Count : 0;

        // The claimed value is shown as the expected value only; the status rests solely on the
        // observed changed share.
        double? claimedDrift = ReadClaimedStructuralDrift(insight.EvidenceJson);
        ProofFactStatus driftStatus = changedShare switch
        {
            <= 0 => ProofFactStatus.Failed,
            < 0.1 => ProofFactStatus.Weakened,
            _ => ProofFactStatus.Holds,
        };
        facts.Add(new ProofFact(
            $"Структура к базе ({comparisonLabel})",
            claimedDrift is { } driftValue ? $"дрейф {driftValue:0.##}" : "структура изменилась",
            $"+{addedEdges}/−{removedEdges} переходов ({changedShare * 100.0:0.#}% структуры)",
            driftStatus, null));

        facts.Add(new ProofFact("Кейсы (база → текущий)", null, $"{compare.BaselineCaseCount} → {compare.CandidateCaseCount}", ProofFactStatus.Info, null));
        // Cases crossing the period boundary are reported only when present.
        if (compare.BoundaryCaseCount > 0)
        {
            facts.Add(new ProofFact(
                "Кейсы через границу периодов", null, $"{compare.BoundaryCaseCount} — их метрики разделены между сторонами", ProofFactStatus.Info, null));
        }

        // Самая сдвинувшаяся активность по медиане — на что механически указывает структура.
        DfgDiffNode? mostShifted = compare.Diff.Nodes
            .Where(node => node.Status == DfgDiffStatus.Changed && !node.IsStart && !node.IsEnd && node.BaselineMedianDuration > TimeSpan.Zero)
            .OrderByDescending(node => Math.Abs(node.MedianDeltaPercent))
            .FirstOrDefault();
        // The fact needs a shift of at least 5%. The most shifted node still feeds the graph spec
        // below, even under that threshold.
        if (mostShifted is not null && Math.Abs(mostShifted.MedianDeltaPercent) >= 5)
        {
            facts.Add(new ProofFact(
                "Наибольший сдвиг медианы", null,
                $"«{mostShifted.ActivityName}» {mostShifted.MedianDeltaPercent:+0;−0}%",
                ProofFactStatus.Info, null));
        }

        // The verdict follows the structural status alone.
        ProofVerdict verdict = driftStatus switch
        {
            ProofFactStatus.Weakened => ProofVerdict.Weakened,
            ProofFactStatus.Failed => ProofVerdict.NotConfirmed,
            _ => ProofVerdict.Confirmed,
        };

        string summary = verdict switch
        {
            ProofVerdict.Confirmed =>
                $"Дрейф подтверждается: структура изменилась к базе ({comparisonLabel}) на {changedShare * 100.0:0.#}%",
            ProofVerdict.Weakened =>
                $"Дрейф слабый: изменения структуры к базе ({comparisonLabel}) незначительны",
            _ =>
                $"Дрейф не подтверждается: структура к базе ({comparisonLabel}) не изменилась",
        };

        // Same node filter as above, plus at least a 1% shift. Up to eight nodes, largest shift
        // first, rounded to one decimal; the chart needs two points.
        List<ProofChartPoint> driftChartPoints = compare.Diff.Nodes
            .Where(node => node.Status == DfgDiffStatus.Changed && !node.IsStart && !node.IsEnd && node.BaselineMedianDuration > TimeSpan.Zero && Math.Abs(node.MedianDeltaPercent) >= 1)
            .OrderByDescending(node => Math.Abs(node.MedianDeltaPercent))
            .Take(8)
            .Select(node => new ProofChartPoint(node.ActivityName, Math.Round(node.MedianDeltaPercent, 1)))
            .ToList();
        ProofChart? driftShiftChart = driftChartPoints.Count < 2
            ? null
            : new($"Сдвиг медианы к базе ({comparisonLabel})", "bar", "%", driftChartPoints, null);
        IReadOnlyList<ProofChart> charts = driftShiftChart is not null ? [driftShiftChart] : Array.Empty<ProofChart>();

        // The graph spec uses the candidate period, not the requested window, and highlights the
        // most shifted activity if there is one.
        GraphProofSpec driftProofSpec = new(candidateFrom,
            candidateTo,
            mostShifted is not null ? [mostShifted.ActivityName] : Array.Empty<string>(),
            "duration");

        // Drift dossiers carry no contributors and no value impact, but they still record the
        // requested window.
        return Finish(insight, verdict, summary, facts, contributors, null, driftProofSpec, fromUtc, toUtc, charts);
    }

    /// <summary>Заявленный структурный дрейф из улик находки (drift.structural); null — не задан.</summary>
    private double? ReadClaimedStructuralDrift(string? evidenceJson)
    {
        // Missing evidence means no claimed drift.
        if (evidenceJson is null)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(evidenceJson);
            // Expects a root object with a numeric "drift.structural"; any other shape yields
            // null.
            if (document.RootElement.TryGetProperty("drift", out JsonElement drift)
                && drift.TryGetProperty("structural", out JsonElement structural)
                && structural.TryGetDouble(out double value))
            {
                return value;
            }
        }
        catch (JsonException exception)
        {
            // Unparseable JSON is logged and treated as no claim, so the dossier is still built.
            logger.LogWarning(exception, "Не удалось прочитать drift-улики — заявленное значение опущено");
        }

        return null;
    }

    /// <summary>Собирает досье с отметкой времени сборки.</summary>
    private static InsightProofDossier Finish(
        PigInsight insight,
        ProofVerdict verdict,
        string summary,
        IReadOnlyList<ProofFact> facts,
        IReadOnlyList<ProofContributor> contributors,
        ProofValueImpact? valueImpact,
        GraphProofSpec? graphProof,
        DateTime fromUtc,
        DateTime toUtc,
        IReadOnlyList<ProofChart>? charts = null)
    {
        // Null charts become an empty list, and the build time is stamped in UTC.
        return new InsightProofDossier(
            insight.Id,
            verdict,
            summary,
            facts,
            contributors,
            valueImpact,
            graphProof,
            DateTime.UtcNow,
            fromUtc,
            toUtc,
            charts ?? Array.Empty<ProofChart>());
    }

    /// <summary>Недельный тренд метрики активности; null — меньше двух недель с данными.</summary>
    private async Task<ProofChart?> TryBuildWeeklyTrendChartAsync(
        Guid businessProcessId,
        ProcessMeasure measure,
        string title,
        string valueLabel,
        string activity,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        // The query filters to the activity, groups by week and sets no topN, so every week with
        // data is returned.
        MetricResult weeklyResult = await metricService.QueryAsync(
            businessProcessId,
            new MetricQuerySpec(measure, ProcessDimension.Week, [new MetricFilter(MetricFilterField.Activity, [activity])], fromUtc, toUtc, "Case", null),
            cancellationToken);
        // Points are ordered by ordinal comparison of the week key; rows without a key are skipped
        // and values rounded to one decimal.
        List<ProofChartPoint> points = weeklyResult.Rows
            .Where(row => row.DimensionKey is not null)
            .OrderBy(row => row.DimensionKey, StringComparer.Ordinal)
            .Select(row => new ProofChartPoint(row.DimensionKey ?? string.Empty, Math.Round(row.Value, 1)))
            .ToList();
        // Fewer than two points yields null, and the caller then adds no chart.
        return points.Count >= 2 ? new ProofChart(title, "line", valueLabel, points, weeklyResult.Provenance) : null;
    }

    /// <summary>Заявленное среднее время шага из улик находки (bottleneck.avgSojournMinutes); null — не задано.</summary>
    private double? ReadClaimedAvgMinutes(string? evidenceJson)
    {
        if (evidenceJson is null)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(evidenceJson);
            // Expects a root object with a numeric "bottleneck.avgSojournMinutes"; any other shape
            // yields null.
            if (document.RootElement.TryGetProperty("bottleneck", out JsonElement bottleneck)
                && bottleneck.TryGetProperty("avgSojournMinutes", out JsonElement avgMinutes)
                && avgMinutes.TryGetDouble(out double value))
            {
                return value;
            }
        }
        catch (JsonException exception)
        {
            // A parse failure is logged and treated as no claim, so the average-time fact stays
            // Info.
            logger.LogWarning(exception, "Не удалось прочитать улики находки — факт сравнения опущен");
        }

        return null;
    }

    /// <summary>Финансовый вклад активности из последнего прогона слоя ценности; null — данных нет.</summary>
    private async Task<ProofValueImpact?> TryReadValueImpactAsync(Guid businessProcessId, string activity, CancellationToken cancellationToken)
    {
        try
        {
            // Takes the value results of the latest run, by StartedAt, that has any for this
            // process.
            string? valueResultsJson = await dbContext.DiscoveryPipelineRuns.AsNoTracking()
                .Where(run => run.BusinessProcessId == businessProcessId && run.ValueResultsJson != null)
                .OrderByDescending(run => run.StartedAt)
                .Select(run => run.ValueResultsJson)
                .FirstOrDefaultAsync(cancellationToken);
            if (valueResultsJson is null)
            {
                return null;
            }

            ValueAnalysisResult? valueResult = JsonSerializer.Deserialize<ValueAnalysisResult>(valueResultsJson);
            // The first finding whose related entity equals the activity exactly is used; no match
            // yields null.
            ValueFinding? finding = valueResult?.Findings.FirstOrDefault(item => item.RelatedEntity == activity);
            return finding is null ? null : new ProofValueImpact(finding.ImpactHours, finding.ImpactedCases, finding.CostModel);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and treated as no value data; cancellation
            // propagates to the caller.
            logger.LogWarning(exception, "Слой ценности недоступен для досье — финансовый факт опущен");
            return null;
        }
    }

    /// <summary>Вид доказательства находки.</summary>
    private enum ProofKind
    {
        /// <summary>
        /// Unknown leads BuildAsync to return the default dossier with an Unknown verdict.
        /// </summary>
        Unknown = 0,
        Bottleneck = 1,
        Rework = 2,
        Drift = 3,
    }
}
