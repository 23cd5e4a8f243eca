/*
 * Lets a chat model compare one business process between two time periods through two functions
 * registered with AIFunctionFactory, both scoped to CurrentBusinessProcessId, which must be set on
 * the instance before either is invoked. The metric path validates measure and dimension, resolves
 * two UTC windows, turns the "|"-separated arguments into filters, calls the metric comparison
 * service and serializes a bar chart plus a replay button as a JSON array of blocks. The graph
 * path parses four dates, calls the DFG compare service and renders a plain-text list of
 * transitions that appeared, vanished, grew or fell. Bad input, empty results and service failures
 * come back as plain-text messages rather than exceptions, so the model can read them and retry.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.Metrics;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Сравнение метрики процесса между двумя периодами. Ответ состоит из двух блоков для чата:
/// столбчатого графика «до/после» и кнопки «воспроизвести сравнение на графе» (ActionsBlock).
/// Второй инструмент сравнивает граф процесса (рёбра) между двумя периодами и отдаёт
/// детерминированный текст.
///
/// Периоды задаются либо splitDate («до даты X / после даты X»), либо явными окнами
/// beforeFrom/beforeTo/afterFrom/afterTo.
/// </summary>
public sealed class PeriodComparisonTool
{
    /// <summary>Разделитель нескольких значений фильтра.</summary>
    private const char FilterSeparator = '|';

    /// <summary>Потолок категорий на графике.</summary>
    private const int MaxChartCategories = 12;

    /// <summary>Лимит событий DFG-сравнения.</summary>
    private const int MaxEvents = 5_000_000;

    /// <summary>Человекочитаемые имена сторон — в столбиках и заголовке.</summary>
    private const string PeriodBeforeLabel = "До";
    /// <summary>
    /// Both labels also serve as cohort names, as the "period" series value of each chart point and
    /// inside the verdict title, so renaming one changes all three.
    /// </summary>
    private const string PeriodAfterLabel = "После";

    /// <summary>Идентификатор кнопки «Воспроизвести сравнение на графе».</summary>
    private const string ReplayActionId = "replay-compare-on-graph";

    /// <summary>Кавычки, в которые модель нередко обёртывает значения фильтра — срезаем перед
    /// отправкой в семантический слой.</summary>
    private static readonly char[] QuoteCharacters = ['«', '»', '"', '\'', '“', '”'];

    /// <summary>Сериализация JSON-блоков ответа: CamelCase, без null-свойств.</summary>
    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly IMetricComparisonService _comparisonService;
    private readonly IDfgCompareService _dfgCompareService;
    private readonly ILogger<PeriodComparisonTool> _logger;

    public PeriodComparisonTool(
        IMetricComparisonService comparisonService,
        IDfgCompareService dfgCompareService,
        ILogger<PeriodComparisonTool> logger)
    {
        _comparisonService = comparisonService;
        _dfgCompareService = dfgCompareService;
        _logger = logger;
    }

    /// <summary>Бизнес-процесс чата.</summary>
    public Guid CurrentBusinessProcessId { get; set; }

    /// <summary>Все инструменты экземпляра.</summary>
    public IEnumerable<AITool> AsAITools()
    {
        // Both delegates are bound to this instance, so they read CurrentBusinessProcessId as it
        // is at call time, not as it was when the tools were created.
        yield return AIFunctionFactory.Create(CompareMetricAcrossPeriods);
        yield return AIFunctionFactory.Create(CompareProcessGraphs);
    }

    /// <summary>Сравнить метрику между периодами — основной вызов: числа из семантического слоя.</summary>
    [Description(
        "Сравнить метрику процесса между двумя периодами (или сегментами) и нарисовать график «до/после» в чате. " +
        "READ-only, числа детерминированные (семантический слой). Используй для вопросов «стало лучше/хуже после…», " +
        "«изменилось ли…», «больше/меньше стало». Меры: CaseCount, EventCount, Frequency, SojournMedianMinutes, " +
        "SojournP95Minutes, SojournAvgMinutes, SojournSumMinutes, ReworkRate (доля кейсов с повтором, 0..1), " +
        "TransitionFrequency (частота перехода fromActivity→toActivity), ReworkReturnRate (доля кейсов с возвратом на доработку ПОСЛЕ вехи — веху укажи в activity). " +
        "Измерения: None (итог), Activity, CaseId, Day, Week, Month, Resource. " +
        "Период задаётся ЛИБО splitDate (водораздел: «до даты» vs «после даты» — для фраз «до 1 апреля / после 1 апреля»), " +
        "ЛИБО явными окнами beforeFrom/beforeTo/afterFrom/afterTo. " +
        "Процесс выбран автоматически (открытая страница) — НЕ спрашивай contextId/идентификатор.")]
    public async Task<string> CompareMetricAcrossPeriods(
        [Description("Мера: CaseCount | EventCount | Frequency | SojournMedianMinutes | SojournP95Minutes | SojournAvgMinutes | SojournSumMinutes | ReworkRate | TransitionFrequency | ReworkReturnRate")]
        string measure,
        [Description("Измерение группировки: None | Activity | CaseId | Day | Week | Month | Resource. По умолчанию None.")]
        string dimension = "None",
        [Description("Водораздел (ISO 8601, например 2026-04-01): «до этой даты» vs «после». Альтернатива явным окнам.")]
        string? splitDate = null,
        [Description("Начало периода «до» (ISO 8601). Опционально.")]
        string? beforeFrom = null,
        [Description("Конец периода «до» (ISO 8601). Опционально.")]
        string? beforeTo = null,
        [Description("Начало периода «после» (ISO 8601). Опционально.")]
        string? afterFrom = null,
        [Description("Конец периода «после» (ISO 8601). Опционально.")]
        string? afterTo = null,
        [Description("Фильтр по активностям через «|». Для ReworkReturnRate здесь — активность-веха. Опционально.")]
        string? activity = null,
        [Description("Фильтр по id кейсов через «|». Опционально.")]
        string? caseId = null,
        [Description("Фильтр по исполнителям через «|». Опционально.")]
        string? resource = null,
        [Description("Активность-источник перехода (для TransitionFrequency). Опционально.")]
        string? fromActivity = null,
        [Description("Активность-цель перехода (для TransitionFrequency). Опционально.")]
        string? toActivity = null,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty means no process has been set on this instance; answering with text avoids
        // querying with an empty id.
        if (CurrentBusinessProcessId == Guid.Empty)
        {
            return "Не выбран бизнес-процесс — откройте страницу процесса и повторите.";
        }

        // Parsing ignores case, so "reworkrate" maps to ReworkRate; on failure the reply lists
        // every enum name so the model can choose a valid one.
        if (!Enum.TryParse(measure, true, out ProcessMeasure parsedMeasure))
        {
            return $"Неизвестная мера «{measure}». Допустимые: {string.Join(", ", Enum.GetNames<ProcessMeasure>())}.";
        }

        if (!Enum.TryParse(dimension, true, out ProcessDimension parsedDimension))
        {
            return $"Неизвестное измерение «{dimension}». Допустимые: {string.Join(", ", Enum.GetNames<ProcessDimension>())}.";
        }

        // Период: splitDate или явные окна. Границы — строго UTC.
        var (beforeWindow, afterWindow, windowError) = ResolveWindows(splitDate, beforeFrom, beforeTo, afterFrom, afterTo);
        // When windowError is set the returned windows are only placeholders, so returning here
        // keeps them away from the service.
        if (windowError is not null)
        {
            return windowError;
        }

        // Фильтры собираем только из явных, непустых аргументов.
        var filters = new List<MetricFilter>();
        // Each argument becomes at most one filter, and only if it still has a value after
        // splitting and quote stripping; for example activity "«A» | B" yields one Activity filter
        // holding A and B.
        if (SplitFilterValues(activity) is { } activities)
        {
            filters.Add(new MetricFilter(MetricFilterField.Activity, activities));
        }

        if (SplitFilterValues(caseId) is { } caseIds)
        {
            filters.Add(new MetricFilter(MetricFilterField.CaseId, caseIds));
        }

        if (SplitFilterValues(resource) is { } resources)
        {
            filters.Add(new MetricFilter(MetricFilterField.Resource, resources));
        }

        if (SplitFilterValues(fromActivity) is { } fromActivities)
        {
            filters.Add(new MetricFilter(MetricFilterField.FromActivity, fromActivities));
        }

        if (SplitFilterValues(toActivity) is { } toActivities)
        {
            filters.Add(new MetricFilter(MetricFilterField.ToActivity, toActivities));
        }

        // The cohorts differ only in label and window; their own filter arrays stay empty and the
        // filter list goes to the service once, as a separate argument.
        var cohortBefore = new ComparisonCohort(
            PeriodBeforeLabel, beforeWindow.Start, beforeWindow.End, Array.Empty<MetricFilter>());
        var cohortAfter = new ComparisonCohort(
            PeriodAfterLabel, afterWindow.Start, afterWindow.End, Array.Empty<MetricFilter>());

        MetricComparisonResult comparison;
        try
        {
            // MaxChartCategories is sent to the service and is also the cap applied to the plotted
            // rows in BuildComparisonChart.
            comparison = await _comparisonService.CompareAsync(
                CurrentBusinessProcessId,
                parsedMeasure,
                parsedDimension,
                filters,
                cohortBefore,
                cohortAfter,
                "Case",
                MaxChartCategories,
                cancellationToken);
        }
        catch (ArgumentException ex)
        {
            // Спека не прошла валидацию — сообщение помогает модели исправить запрос.
            return $"Спека не прошла валидацию: {ex.Message}";
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, is logged with the process id and its
            // message returned as text, so a failed comparison reaches the model as a message.
            _logger.LogError(ex, "CompareMetricAcrossPeriods: сбой для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось сравнить периоды: {ex.Message}";
        }

        // BuildComparisonChart reads Rows[0] for a total, so an empty result must be answered
        // before it is called.
        if (comparison.Rows.Count == 0)
        {
            return "За оба периода нет данных по этой мере (пустые окна или фильтр ничего не оставил).";
        }

        var chart = BuildComparisonChart(comparison);
        // The button receives the same resolved windows that were sent to the service, so its
        // payload matches the periods behind the chart.
        var actions = BuildReplayAction(beforeWindow, afterWindow);

        // BlockJsonOptions gives camelCase keys, omits null properties and leaves non-ASCII text
        // such as Cyrillic unescaped.
        return JsonSerializer.Serialize(
            new AiBlock[] { chart, actions },
            BlockJsonOptions);
    }

    /// <summary>Кнопка «воспроизвести сравнение на графе» (ActionsBlock). Payload — ровно те
    /// периоды и ID процесса, по которым построен график.</summary>
    private ActionsBlock BuildReplayAction((DateTime Start, DateTime End) before, (DateTime Start, DateTime End) after)
    {
        // Every window value here already has UTC kind (parsed with AdjustToUniversal, or
        // UnixEpoch, or UtcNow), so ToUniversalTime leaves it unchanged; the format keeps whole
        // seconds and drops the fractional part of UtcNow.
        JsonElement Iso(DateTime value) =>
            JsonSerializer.SerializeToElement(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

        return new ActionsBlock
        {
            Actions =
            [
                new AiActionButton
                {
                    // In the payload, cmpA holds the before window and cmpB the after window.
                    Id = ReplayActionId,
                    Label = "Воспроизвести сравнение на графе",
                    Style = "primary",
                    Payload = new Dictionary<string, JsonElement>
                    {
                        // ID процесса и окна периодов — ровно те, по которым построен график.
                        ["businessProcessId"] = JsonSerializer.SerializeToElement(CurrentBusinessProcessId.ToString()),
                        ["cmpAFrom"] = Iso(before.Start),
                        ["cmpATo"] = Iso(before.End),
                        ["cmpBFrom"] = Iso(after.Start),
                        ["cmpBTo"] = Iso(after.End)
                    }
                }
            ]
        };
    }

    /// <summary>Сравнить ГРАФ процесса между двумя периодами: диф рёбер (добавились/ушли/изменили
    /// частоту) через DfgCompareService. READ-only, числа детерминированные.</summary>
    [Description(
        "Сравнить ГРАФ процесса между двумя периодами: какие переходы (рёбра) выросли, появились или исчезли, и сколько кейсов в каждом периоде. " +
        "READ-only. Используй, когда вопрос про структурные изменения маршрута — «как поменялся процесс», «какие шаги добавились/ушли». " +
        "Периоды задаются явными окнами обоих сторон.")]
    public async Task<string> CompareProcessGraphs(
        [Description("Начало периода «до» (ISO 8601).")]
        string beforeFrom,
        [Description("Конец периода «до» (ISO 8601).")]
        string beforeTo,
        [Description("Начало периода «после» (ISO 8601).")]
        string afterFrom,
        [Description("Конец периода «после» (ISO 8601).")]
        string afterTo,
        CancellationToken cancellationToken = default)
    {
        if (CurrentBusinessProcessId == Guid.Empty)
        {
            return "Не выбран бизнес-процесс — откройте страницу процесса и повторите.";
        }

        // There are no defaults or splitDate here: a missing or unparseable bound becomes null and
        // the call stops with one message naming all four arguments.
        var baselineFrom = TryParseUtc(beforeFrom);
        var baselineTo = TryParseUtc(beforeTo);
        var candidateFrom = TryParseUtc(afterFrom);
        var candidateTo = TryParseUtc(afterTo);
        if (baselineFrom is null || baselineTo is null || candidateFrom is null || candidateTo is null)
        {
            return "Нужны все четыре даты периодов (ISO 8601): beforeFrom, beforeTo, afterFrom, afterTo.";
        }

        DfgCompareResult compare;
        try
        {
            // MaxEvents goes in as the event limit for the graph comparison.
            compare = await _dfgCompareService.CompareAsync(
                CurrentBusinessProcessId,
                baselineFrom.Value, baselineTo.Value,
                candidateFrom.Value, candidateTo.Value,
                "Case", MaxEvents, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CompareProcessGraphs: сбой для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось сравнить граф процесса: {ex.Message}";
        }

        return FormatGraphCompare(compare);
    }

    /// <summary>Столбчатый график «до/после»: итог двумя столбиками либо серии по измерению.
    /// Доли выводятся в процентах.</summary>
    private static ChartBlock BuildComparisonChart(MetricComparisonResult result)
    {
        // The two rate measures are scaled by 100 for the axis, e.g. 0.1234 becomes 12.3; any
        // other measure is only rounded to one decimal, e.g. 45.67 becomes 45.7.
        var isRate = result.Measure is ProcessMeasure.ReworkRate or ProcessMeasure.ReworkReturnRate;

        double ToAxis(double value) => isRate ? Math.Round(value * 100d, 1) : Math.Round(value, 1);

        // Without a dimension the first row is taken as the single total, plotted as two bars
        // labelled by period, and the title carries the verdict with the change.
        if (result.Dimension == ProcessDimension.None)
        {
            var row = result.Rows[0];
            Dictionary<string, JsonElement>[] totals =
            [
                ChartPoint(PeriodBeforeLabel, ToAxis(row.ValueA)),
                ChartPoint(PeriodAfterLabel, ToAxis(row.ValueB))
            ];

            return new ChartBlock
            {
                ChartType = "bar",
                Title = BuildScalarVerdict(result.Measure, row),
                Data = totals,
                XField = "label",
                YField = "value",
                Height = 260
            };
        }

        var points = new List<Dictionary<string, JsonElement>>();
        // Only the first MaxChartCategories rows are plotted, in the order the service returned
        // them, and each adds two points, so at most 24 points reach the chart; a null key is
        // shown as a dash.
        foreach (var group in result.Rows.Take(MaxChartCategories).ToList())
        {
            points.Add(SeriesPoint(group.DimensionKey ?? "—", PeriodBeforeLabel, ToAxis(group.ValueA)));
            points.Add(SeriesPoint(group.DimensionKey ?? "—", PeriodAfterLabel, ToAxis(group.ValueB)));
        }

        // SeriesField "period" splits each label into a before and an after bar; this title has no
        // delta because there is no single total.
        return new ChartBlock
        {
            ChartType = "bar",
            Title = $"{ProcessMetricsCatalog.MeasureLabel(result.Measure)}: {PeriodBeforeLabel} vs {PeriodAfterLabel}",
            Data = points,
            XField = "label",
            YField = "value",
            SeriesField = "period",
            Height = 300
        };
    }

    /// <summary>Заголовок сравнения — вердикт одной фразой.</summary>
    private static string BuildScalarVerdict(ProcessMeasure measure, MetricComparisonRow row)
    {
        var before = FormatMeasureValue(measure, row.ValueA) + SampleSuffix(row.SampleSizeA);
        var after = FormatMeasureValue(measure, row.ValueB) + SampleSuffix(row.SampleSizeB);

        string delta;
        // A zero baseline has no relative change to print, so text replaces the percentage:
        // unchanged when the after value is zero too, otherwise "from zero".
        if (row.BaselineZero)
        {
            delta = row.ValueB == 0 ? "без изменений" : "с нуля";
        }
        else
        {
            // Only the plus sign is added by hand, and it follows AbsoluteDelta rather than the
            // percent; negatives keep the minus from formatting, e.g. 12.34 prints as +12.3% and
            // -8.24 as -8.2%.
            var sign = row.AbsoluteDelta > 0 ? "+" : string.Empty;
            delta = $"{sign}{row.RelativeDeltaPercent:0.#}%";
        }

        var weak = row.IsStatisticallyWeak ? " · ⚠ мало данных, вывод предварительный" : string.Empty;
        return $"{ProcessMetricsCatalog.MeasureLabel(measure)}: {before} → {after} ({delta}){weak}";
    }

    /// <summary>
    /// A null sample size prints nothing; a value is rounded to a whole number, e.g. 39.6 gives "
    /// (n=40)".
    /// </summary>
    private static string SampleSuffix(double? sampleSize) =>
        sampleSize is { } size ? $" (n={size:0})" : string.Empty;

    /// <summary>Письмо про сравнение графов — структура диффа дословно. Усечение до топ-N
    /// изменений: граф с сотнями рёбер раздувал бы ответ.</summary>
    private static string FormatGraphCompare(DfgCompareResult compare)
    {
        var builder = new StringBuilder();
        // The boundary clause appears only when BoundaryCaseCount is positive; otherwise the line
        // simply ends with a full stop.
        builder.AppendLine(
            $"Сравнение графа процесса. Кейсов: «до» {compare.BaselineCaseCount}, " +
            $"«после» {compare.CandidateCaseCount}" +
            (compare.BoundaryCaseCount > 0 ? $" (на границе периодов: {compare.BoundaryCaseCount} — их метрики размазаны)." : "."));

        // Added and removed edges are collected in full for the final emptiness check, but at most
        // eight of each are printed.
        var appeared = compare.Diff.Edges.Where(edge => edge.Status == DfgDiffStatus.Added).ToList();
        var missing = compare.Diff.Edges.Where(edge => edge.Status == DfgDiffStatus.Removed).ToList();
        // Changed edges with a positive delta are ranked largest first and those with a negative
        // delta most negative first, five each; a Changed edge with zero delta falls into neither
        // list.
        var grew = compare.Diff.Edges
            .Where(edge => edge.Status == DfgDiffStatus.Changed && edge.FrequencyDeltaPercent > 0)
            .OrderByDescending(edge => edge.FrequencyDeltaPercent)
            .Take(5).ToList();
        var fell = compare.Diff.Edges
            .Where(edge => edge.Status == DfgDiffStatus.Changed && edge.FrequencyDeltaPercent < 0)
            .OrderBy(edge => edge.FrequencyDeltaPercent)
            .Take(5).ToList();

        AppendEdgeList(builder, "Появились переходы (только «после»)",
            appeared.Take(8), edge => $"{edge.Source} → {edge.Target}: {edge.CandidateFrequency} раз");
        AppendEdgeList(builder, "Исчезли переходы (были только «до»)",
            missing.Take(8), edge => $"{edge.Source} → {edge.Target}: было {edge.BaselineFrequency} раз");
        // The "+0.#" format prints the sign on growth, e.g. 25 becomes "+25%", while the falling
        // list relies on the value's own minus.
        AppendEdgeList(builder, "Выросли по частоте", grew,
            edge => $"{edge.Source} → {edge.Target}: {edge.BaselineFrequency} → {edge.CandidateFrequency} ({edge.FrequencyDeltaPercent:+0.#}%)");
        AppendEdgeList(builder, "Снизились по частоте", fell,
            edge => $"{edge.Source} → {edge.Target}: {edge.BaselineFrequency} → {edge.CandidateFrequency} ({edge.FrequencyDeltaPercent:0.#}%)");

        // The fallback line is written only when all four sections stayed empty.
        if (appeared.Count == 0 && missing.Count == 0 && grew.Count == 0 && fell.Count == 0)
        {
            builder.AppendLine("Существенных структурных изменений переходов не обнаружено.");
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static void AppendEdgeList(
        StringBuilder builder, string header, IEnumerable<DfgDiffEdge> edges, Func<DfgDiffEdge, string> format)
    {
        // The sequence is materialized once so it is counted and listed from the same items; an
        // empty list writes neither the blank line nor the header.
        var list = edges.ToList();
        if (list.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine($"{header}:");
        foreach (var edge in list)
        {
            builder.AppendLine($"  - {format(edge)}");
        }
    }

    /// <summary>
    /// Rates print as percent and sojourn measures in minutes, with at most one decimal, e.g. a
    /// rate of 0.125 gives "12.5%"; only the fallback branch formats with the invariant culture,
    /// the other two use the current culture.
    /// </summary>
    private static string FormatMeasureValue(ProcessMeasure measure, double value) => measure switch
    {
        ProcessMeasure.ReworkRate or ProcessMeasure.ReworkReturnRate => $"{value * 100:0.#}%",
        ProcessMeasure.SojournMedianMinutes or ProcessMeasure.SojournP95Minutes
            or ProcessMeasure.SojournAvgMinutes or ProcessMeasure.SojournSumMinutes => $"{value:0.#} мин",
        _ => value.ToString("0.#", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The keys match XField "label" and YField "value" set on ChartBlock; SeriesPoint adds
    /// "period" for SeriesField.
    /// </summary>
    private static Dictionary<string, JsonElement> ChartPoint(string label, double value) => new()
    {
        ["label"] = JsonSerializer.SerializeToElement(label),
        ["value"] = JsonSerializer.SerializeToElement(value)
    };

    private static Dictionary<string, JsonElement> SeriesPoint(string label, string period, double value) => new()
    {
        ["label"] = JsonSerializer.SerializeToElement(label),
        ["period"] = JsonSerializer.SerializeToElement(period),
        ["value"] = JsonSerializer.SerializeToElement(value)
    };

    /// <summary>Разрешить два периода в явные окна (строго UTC): явные окна имеют приоритет,
    /// иначе splitDate делит всю историю на «до» и «после».</summary>
    private static ((DateTime Start, DateTime End) before, (DateTime Start, DateTime End) after, string? error) ResolveWindows(
        string? splitDate, string? beforeFrom, string? beforeTo, string? afterFrom, string? afterTo)
    {
        // now is read once so every default end in this call is the same instant.
        var now = DateTime.UtcNow;

        // Any non-null bound selects explicit windows and splitDate is then ignored; an empty or
        // blank bound counts as given but falls back to its default.
        if (beforeFrom is not null || beforeTo is not null || afterFrom is not null || afterTo is not null)
        {
            // A missing start defaults to the Unix epoch and a missing end to now, e.g. with only
            // afterFrom set, before runs from the epoch to now and after from afterFrom to now.
            var before = (TryParseUtc(beforeFrom) ?? DateTime.UnixEpoch, TryParseUtc(beforeTo) ?? now);
            var after = (TryParseUtc(afterFrom) ?? DateTime.UnixEpoch, TryParseUtc(afterTo) ?? now);
            // Defaults have already replaced unparsed bounds, so parsing again is what separates
            // an absent bound from unreadable text; only non-blank text that fails to parse is
            // reported.
            if (new[] { beforeFrom, beforeTo, afterFrom, afterTo }
                .Any(bound => !string.IsNullOrWhiteSpace(bound) && TryParseUtc(bound) is null))
            {
                return (before, after, "Не удалось разобрать дату периода — укажите её в формате ISO 8601, например 2026-04-01.");
            }
            // Each window needs its start strictly before its end, so equal bounds are rejected as
            // well.
            if (before.Item1 >= before.Item2 || after.Item1 >= after.Item2)
            {
                return (before, after, "Начало периода должно быть раньше его конца.");
            }

            return (before, after, null);
        }

        // The split instant ends the before window and starts the after window, so both share that
        // boundary.
        if (TryParseUtc(splitDate) is { } boundary)
        {
            return ((DateTime.UnixEpoch, boundary), (boundary, now), null);
        }

        // The windows returned with this error are placeholders; the caller stops on the error
        // text.
        return ((DateTime.UnixEpoch, now), (DateTime.UnixEpoch, now),
            "Укажите либо splitDate (водораздел), либо явные окна beforeFrom/beforeTo/afterFrom/afterTo.");
    }

    private static IReadOnlyList<string>? SplitFilterValues(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Entries are trimmed and empties dropped, then surrounding quote characters are cut and
        // whitespace trimmed again, e.g. «A»| B || 'C' gives A, B and C.
        var values = raw.Split(
                [FilterSeparator],
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            // срезаем обрамляющие кавычки, которыми модель нередко окружает значения фильтра
            .Select(value => value.Trim(QuoteCharacters).Trim())
            .Where(value => value.Length > 0)
            .ToArray();
        // Entries made only of quotes end up empty, and an empty result is returned as null, the
        // same as no input.
        return values.Length == 0 ? null : values;
    }

    private static DateTime? TryParseUtc(string? raw)
    {
        // AssumeUniversal reads a string without an offset as UTC and AdjustToUniversal converts
        // any offset to UTC, so every result has UTC kind and a date alone means midnight UTC;
        // null or unparseable input yields null.
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }

        return parsed;
    }
}
