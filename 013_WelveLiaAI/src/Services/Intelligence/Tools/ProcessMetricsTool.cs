/*
 * Exposes two read-only functions to an AI chat model. One computes a process metric through the
 * metric service; the other rebuilds the proof dossier for a stored insight. Both read the page
 * context from CurrentBusinessProcessId and CurrentGraph, so the host sets these before the model
 * calls a function. When the model omits dates or scope, the functions take them from the open
 * graph. QueryProcessMetric turns the model's string arguments into a MetricQuerySpec and returns
 * either a JSON array of table, chart or text blocks, or plain text. ProveInsight loads the
 * insight and its discovery run, checks that they belong to the current process, and formats the
 * proof as text.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Metrics;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.Mining.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// The injected services do the computing and data access; this class only validates the model's
/// arguments, applies the page context and formats the answers.
/// </summary>
public sealed class ProcessMetricsTool(
    IProcessMetricService metricService,
    IInsightProofService insightProofService,
    AiDbContext dbContext,
    ILogger<ProcessMetricsTool> logger)
{
    /// <summary>
    /// Guid.Empty means no process is open, and both functions then return a prompt instead of
    /// computing.
    /// </summary>
    public Guid CurrentBusinessProcessId { get; set; }
    /// <summary>
    /// Snapshot of the open graph page, or null. It supplies the default window, the period scope,
    /// the perspective, the selected transition and the analysis selection.
    /// </summary>
    public GraphSnapshot? CurrentGraph { get; set; }

    /// <summary>
    /// The Description attributes on the methods and parameters become the schema the model sees.
    /// The created functions are bound to this instance, so the properties are read at call time
    /// rather than when the tools are created.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(QueryProcessMetric);
        yield return AIFunctionFactory.Create(ProveInsight);
    }

    [Description(
        "Посчитать метрику процесса детерминированно (семантический слой, не оценка) И построить " +
        "график в чате. READ-only. Меры: CaseCount (кейсов), EventCount (событий), Frequency " +
        "(частота), SojournMedianMinutes / SojournP95Minutes / SojournAvgMinutes / " +
        "SojournSumMinutes (время шага = до следующего события кейса, мин), ReworkRate (доля кейсов с повтором, 0..1), " +
        "TransitionFrequency (число прямых переходов fromActivity→toActivity). Измерения: None, Activity, " +
        "CaseId, Day, Week, Month, Resource (исполнитель). При измерении ≠ None ответ автоматически рисуется графиком (по времени — линия, по активностям/кейсам/исполнителям — столбцы); выбирай измерение под вопрос: «по неделям/месяцам/дням» → Week/Month/Day, «по шагам/где» → Activity, «по кейсам» → CaseId, «по исполнителям/сотрудникам/кто» → Resource. " +
        "Процесс выбран автоматически (открытая страница) — НЕ спрашивай у пользователя процесс/contextId/идентификатор анализа и НЕ зови discovery-инструменты: сразу вызывай этот tool. " +
        "Для списка кейсов через переход: measure=TransitionFrequency, dimension=CaseId. " +
        "Укажи fromActivity и toActivity из выбранного перехода или обсуждения. Считаются соседние события, а не цепочка с промежуточными шагами. " +
        "Используй для вопросов «сколько/как долго/где/когда/динамика» — ответ несёт точные числа.")]
    public async Task<string> QueryProcessMetric(
        [Description("Мера: CaseCount | EventCount | Frequency | SojournMedianMinutes | " +
                     "SojournP95Minutes | SojournAvgMinutes | SojournSumMinutes | ReworkRate | TransitionFrequency")] string measure,
        [Description("Измерение группировки: None | Activity | CaseId | Day | Week | Month | Resource. По умолчанию None.")]
        string dimension = "None",
        [Description("Фильтр по активностям: одна или несколько через «|». Опционально.")]
        string? activity = null,
        [Description("Фильтр по id кейсов: один или несколько через «|». Опционально.")]
        string? caseId = null,
        [Description("Фильтр по исполнителям (resource): один или несколько через «|». Опционально.")]
        string? resource = null,
        [Description("Начало окна (ISO 8601, например 2026-05-01). Опционально — по умолчанию весь период.")]
        string? from = null,
        [Description("Конец окна (ISO 8601). Опционально.")]
        string? to = null,
        [Description("Топ-N строк по убыванию значения (1..1000). Опционально.")]
        int? topN = null,
        [Description("Начало прямого перехода: точное название активности. Для TransitionFrequency.")]
        string? fromActivity = null,
        [Description("Конец прямого перехода: точное название активности. Для TransitionFrequency.")]
        string? toActivity = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before anything else, so a missing process never reaches argument parsing or the
        // service.
        if (CurrentBusinessProcessId == Guid.Empty)
            return "Не выбран бизнес-процесс — откройте страницу процесса и повторите.";

        // Matching ignores case. Enum.TryParse also accepts numeric text, so a digit string parses
        // to whatever value it names.
        if (!Enum.TryParse<ProcessMeasure>(measure, ignoreCase: true, out var parsedMeasure))
            return $"Неизвестная мера «{measure}». Допустимые: {string.Join(", ", Enum.GetNames<ProcessMeasure>())}.";
        if (!Enum.TryParse<ProcessDimension>(dimension, ignoreCase: true, out var parsedDimension))
            return $"Неизвестное измерение «{dimension}». Допустимые: {string.Join(", ", Enum.GetNames<ProcessDimension>())}.";

        // A filter is added only when at least one non-empty value survives splitting, so each
        // field appears at most once.
        var filters = new List<MetricFilter>();
        if (SplitFilterValues(activity) is { } activities)
            filters.Add(new MetricFilter(MetricFilterField.Activity, activities));
        if (SplitFilterValues(caseId) is { } caseIds)
            filters.Add(new MetricFilter(MetricFilterField.CaseId, caseIds));
        if (SplitFilterValues(resource) is { } resources)
            filters.Add(new MetricFilter(MetricFilterField.Resource, resources));
        // The selected transition is used only when the model names neither endpoint. If just one
        // endpoint is given, no fallback happens and the other side stays unset.
        if (parsedMeasure == ProcessMeasure.TransitionFrequency &&
            fromActivity is null && toActivity is null)
        {
            fromActivity = CurrentGraph?.SelectedTransition?.FromActivity;
            toActivity = CurrentGraph?.SelectedTransition?.ToActivity;
        }
        // Blank endpoints are dropped, so the spec may carry only one side of the transition.
        if (!string.IsNullOrWhiteSpace(fromActivity))
            filters.Add(new MetricFilter(MetricFilterField.FromActivity, [fromActivity]));
        if (!string.IsNullOrWhiteSpace(toActivity))
            filters.Add(new MetricFilter(MetricFilterField.ToActivity, [toActivity]));

        // Окно: модель может переопределить график явными датами, иначе берём окно открытой страницы
        // (иначе «метрика по текущему графику» считалась бы за весь период — тихо неверная цифра).
        var fromRaw = from ?? CurrentGraph?.TimeFrom;
        var toRaw = to ?? CurrentGraph?.TimeTo;
        // Both bounds are validated before ResolveWindow runs, because ResolveWindow silently
        // replaces unparsable text with defaults. Without this check, a mistyped date would widen
        // the window to the whole period.
        if ((fromRaw is not null && TryParseUtc(fromRaw) is null) ||
            (toRaw is not null && TryParseUtc(toRaw) is null))
        {
            return "Некорректная дата: укажите ISO 8601.";
        }
        // A missing bound falls back to the Unix epoch or the current UTC time. For example, from
        // "2026-05-01" with no graph and no to gives 2026-05-01T00:00Z up to now.
        var (fromUtc, toUtc) = ResolveWindow(from ?? CurrentGraph?.TimeFrom, to ?? CurrentGraph?.TimeTo);
        // Without a graph the mode keeps the enum default. With a graph, a null or unknown
        // PeriodScope fails TryParse. IsDefined also rejects numeric text that parsed but names no
        // member.
        PeriodScopeMode periodMode = default;
        if (CurrentGraph is not null &&
            (!Enum.TryParse(CurrentGraph.PeriodScope, true, out periodMode) ||
             !Enum.IsDefined(periodMode)))
        {
            return "Неизвестный режим охвата периода графа.";
        }

        // An empty or "standard" perspective maps to the "Case" object type, and any other
        // perspective is passed through as-is.
        var spec = new MetricQuerySpec(
            parsedMeasure, parsedDimension, filters,
            FromUtc: fromUtc, ToUtc: toUtc,
            ObjectType: string.IsNullOrWhiteSpace(CurrentGraph?.Perspective) || CurrentGraph.Perspective == "standard"
                ? "Case"
                : CurrentGraph.Perspective,
            TopN: topN)
        {
            GraphSelection = CurrentGraph?.Analysis,
            PeriodMode = periodMode,
        };

        MetricResult result;
        try
        {
            // An ArgumentException from the service is reported as a validation message.
            // Cancellation propagates to the caller. Any other failure is logged and returned as
            // text, so the chat can continue.
            result = await metricService.QueryAsync(CurrentBusinessProcessId, spec, cancellationToken);
        }
        catch (ArgumentException ex)
        {
            return $"Спека не прошла валидацию: {ex.Message}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "QueryProcessMetric: сбой для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось посчитать метрику: {ex.Message}";
        }

        // The list of cases passing through a transition gets a dedicated table instead of a
        // chart. An empty result skips this branch and falls through to the text path.
        if (parsedMeasure == ProcessMeasure.TransitionFrequency &&
            parsedDimension == ProcessDimension.CaseId &&
            result.Rows.Count > 0)
        {
            // Caps the table rows. With 1500 rows, the table holds 1000 and the guidance text says
            // "first 1000 of 1500". The embedded FormatMetricResult text still lists only 25 rows.
            const int BlockRowCap = 1000;
            var rows = result.Rows.Take(BlockRowCap).ToList();
            // The guidance names the transition endpoints as resolved above, including any
            // endpoints taken from the graph selection.
            var text =
                $"Прямой переход «{fromActivity} → {toActivity}». " +
                $"В таблице {rows.Count} кейсов; число прохождений указано отдельно для каждого кейса. " +
                (topN is { } rowLimit ? $"Применён TopN={rowLimit}; это ограниченная выборка. " : "") +
                (result.Rows.Count > BlockRowCap
                    ? $"Показаны первые {BlockRowCap} из {result.Rows.Count} найденных кейсов. "
                    : "") +
                "\n" + FormatMetricResult(spec, result);
            // The column keys must match the dictionary keys of every row.
            var caseTable = new TableBlock
            {
                ModelGuidance = text,
                Columns =
                [
                    new TableColumn { Key = "caseId", Title = "Кейс" },
                    new TableColumn { Key = "frequency", Title = "Число прохождений" }
                ],
                Rows = rows.Select(row => new Dictionary<string, JsonElement>
                {
                    ["caseId"] = JsonSerializer.SerializeToElement(row.DimensionKey),
                    ["frequency"] = JsonSerializer.SerializeToElement(row.Value)
                }).ToList(),
                MaxRows = 20,
                Downloadable = true,
                DownloadFilename = "transition-cases"
            };
            // Serialized as a one-element block array using the shared block options.
            return JsonSerializer.Serialize(new AiBlock[] { caseTable }, BlockJsonOptions);
        }

        // Дашборд-ветка: метрика + измерение → рисуем серию (линия — время, столбцы — иное).
        if (TryBuildChart(spec, result) is { } chart)
        {
            // When a graph selection is present, a text block with the scope and numbers comes
            // before the chart so the model can see them. Without a selection, only the chart is
            // returned.
            return JsonSerializer.Serialize(
                spec.GraphSelection is null
                    ? new AiBlock[] { chart }
                    : new AiBlock[]
                    {
                        new TextBlock { Content = FormatMetricResult(spec, result) },
                        chart
                    },
                BlockJsonOptions);
        }
        // Used when there is no dimension, fewer than two keyed rows, or another reason to skip
        // the chart.
        return FormatMetricResult(spec, result);
    }

    /// <summary>
    /// A chart needs at least two rows with a non-null key.
    /// </summary>
    private const int MinPointsForChart = 2;

    /// <summary>
    /// Limit on listed rows in the text answer; the remainder is summarized as a count.
    /// </summary>
    private const int MaxRowsInAnswer = 25;

    /// <summary>
    /// Applies only to bar charts; time series are not capped.
    /// </summary>
    private const int MaxChartPoints = 25;

    /// <summary>
    /// camelCase names, omitted nulls and unescaped non-ASCII text, so Cyrillic labels stay
    /// readable in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Separator the model uses for several filter values in one argument.
    /// </summary>
    private const char FilterSeparator = '|';

    /// <summary>
    /// Quote marks stripped from both ends of each filter value, so «Approve» and "Approve" both
    /// match Approve.
    /// </summary>
    private static readonly char[] QuoteCharacters = ['«', '»', '"', '\'', '“', '”'];

    // Строки результата, пригодные для графика: измерение во времени — линия (по хронологии),
    // измерение по категориям — столбцы (по убыванию значения, топ-N). null — график не нужен.
    private static ChartBlock? TryBuildChart(MetricQuerySpec spec, MetricResult result)
    {
        // A single total has nothing to plot.
        if (spec.Dimension == ProcessDimension.None) return null;
        // Rows without a key cannot be labeled and are dropped before the minimum-count check.
        var points = result.Rows.Where(row => row.DimensionKey is not null).ToList();
        if (points.Count < MinPointsForChart) return null;

        // Day, Week and Month are ordered by ordinal comparison of the key text. Other dimensions
        // are sorted by value descending and cut to MaxChartPoints.
        bool isTime = spec.Dimension is ProcessDimension.Day or ProcessDimension.Week or ProcessDimension.Month;
        var shown = isTime
            ? points.OrderBy(row => row.DimensionKey, StringComparer.Ordinal).ToList()
            : points.OrderByDescending(row => row.Value).Take(MaxChartPoints).ToList();

        // Доли process-mining удобнее читать в процентах — к графику так же, как в тексте к модели.
        Func<double, double> toValue = spec.Measure == ProcessMeasure.ReworkRate
            ? value => Math.Round(value * 100, 1)
            : value => Math.Round(value, 1);

        // Each point carries a label and a value rounded to one decimal. A ReworkRate of 0.1234 is
        // plotted as 12.3, which matches the percent shown in the text.
        var data = shown.Select(row => new Dictionary<string, JsonElement>
        {
            ["label"] = JsonSerializer.SerializeToElement(row.DimensionKey),
            ["value"] = JsonSerializer.SerializeToElement(toValue(row.Value))
        }).ToList();

        // The x and y fields name the keys of each data dictionary.
        return new ChartBlock
        {
            ChartType = isTime ? "line" : "bar",
            Title = ChartTitle(spec),
            Data = data,
            XField = "label",
            YField = "value",
            Height = 280
        };
    }

    /// <summary>
    /// Builds the title from the measure label, then the activity name when exactly one activity is
    /// filtered, then the dimension phrase. Trim drops the trailing space left when the dimension
    /// is None.
    /// </summary>
    private static string ChartTitle(MetricQuerySpec spec)
    {
        var by = spec.Dimension switch
        {
            ProcessDimension.Activity => "по активностям",
            ProcessDimension.CaseId => "по кейсам",
            ProcessDimension.Day => "по дням",
            ProcessDimension.Week => "по неделям",
            ProcessDimension.Month => "по месяцам",
            ProcessDimension.Resource => "по исполнителям",
            _ => ""
        };
        // Only the activity filter contributes a name. Several activity values add no name,
        // because a single one could not represent them.
        var filter = spec.Filters.FirstOrDefault(filter => filter.Field == MetricFilterField.Activity);
        var name = filter is { Values.Count: 1 } ? $" «{filter.Values[0]}»" : "";
        return $"{ProcessMetricsCatalog.MeasureLabel(spec.Measure)}{name} {by}".Trim();
    }

    /// <summary>
    /// Refuses and returns guidance text whenever the page context cannot back the proof. Otherwise
    /// it turns the proof service's result into a plain-text dossier.
    /// </summary>
    [Description(
        "Построить досье доказательства для AI-находки (инсайта): пересчитать гипотезу на живых данных и " +
        "вернуть вердикт (подтверждается/ослабла/не подтверждается), проверяемые факты «ожидалось → фактически», " +
        "кейсы-вкладчики и деньги. READ-only. Используй, когда пользователь спрашивает «почему/докажи/обоснуй» про находку или узкое место с известным insightId.")]
    public async Task<string> ProveInsight(
        [Description("Id находки (Guid).")] string insightId,
        [Description("Начало окна (ISO 8601). Опционально — по умолчанию весь период.")] string? from = null,
        [Description("Конец окна (ISO 8601). Опционально.")] string? to = null,
        CancellationToken cancellationToken = default)
    {
        if (CurrentBusinessProcessId == Guid.Empty)
            return "Не выбран бизнес-процесс — откройте страницу процесса и повторите.";
        // A dossier is computed over the original analysis scope. With a graph analysis selection
        // active, it is refused rather than presented as proof of that slice.
        if (CurrentGraph?.Analysis is not null)
            return "Досье этой находки рассчитывается по собственной области исходного анализа. " +
                   "Проверка досье на текущих фильтрах графа пока недоступна. Для проверки конкретного числа " +
                   "в текущей области используй QueryProcessMetric; не выдавай результат по всему журналу за доказательство выбранного среза.";
        // A malformed id is echoed back so the model can correct it.
        if (!Guid.TryParse(insightId, out var parsedInsightId))
            return $"«{insightId}» — не Guid находки.";

        // Read with AsNoTracking and without the process filter; ownership is checked afterwards
        // through the discovery run.
        var insight = await dbContext.PigInsights.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == parsedInsightId, cancellationToken);
        if (insight is null) return "Находка не найдена.";
        var discoveryContext = await dbContext.DiscoveryPipelineRuns.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == insight.DiscoveryContextId, cancellationToken);
        // A missing run and a run of another process get the same answer, so the proof never
        // leaves the current process.
        if (discoveryContext is null || discoveryContext.BusinessProcessId != CurrentBusinessProcessId)
            return "Находка относится к другому бизнес-процессу — доказательство строится только в его контексте.";
        // Same check as in QueryProcessMetric: an unparsable bound stops here instead of silently
        // becoming the full period.
        if (((from ?? CurrentGraph?.TimeFrom) is { } fromRaw && TryParseUtc(fromRaw) is null) ||
            ((to ?? CurrentGraph?.TimeTo) is { } toRaw && TryParseUtc(toRaw) is null))
            return "Некорректная дата: укажите ISO 8601.";
        var (fromUtc, toUtc) = ResolveWindow(from ?? CurrentGraph?.TimeFrom, to ?? CurrentGraph?.TimeTo);
        PeriodScopeMode periodScope = default;
        if (CurrentGraph is not null &&
            (!Enum.TryParse(CurrentGraph.PeriodScope, true, out periodScope) ||
             !Enum.IsDefined(periodScope)))
            return "Неизвестный режим охвата периода графа.";

        // The window is passed as resolved, with the epoch or now standing in for bounds absent
        // from both the arguments and the graph.
        var proof = await insightProofService.BuildAsync(insight, CurrentBusinessProcessId, fromUtc, toUtc, cancellationToken);

        var sb = new StringBuilder();
        sb.AppendLine($"Досье «{insight.Title}»");
        sb.AppendLine($"Вердикт: {VerdictLabel(proof.Verdict)} — {proof.VerdictSummary}");
        foreach (var fact in proof.Facts)
        {
            // A fact without an expected value prints only the actual value, with no arrow.
            var expected = fact.Expected is null ? "" : fact.Expected + " → ";
            sb.AppendLine(
                $"- {fact.Label}: {expected}{fact.Actual} [{FactStatusLabel(fact.Status)}; движок: {fact.Provenance?.Engine ?? "—"}]");
        }
        if (proof.Contributors.Count > 0)
        {
            sb.AppendLine("Топ кейсов-вкладчиков:");
            // At most five contributors, shown as whole minutes and a share with one optional
            // decimal, e.g. 12.5%.
            foreach (var contributor in proof.Contributors.Take(5))
                sb.AppendLine($"- {contributor.CaseId}: {contributor.ValueMinutes:0} мин ({contributor.SharePercent:0.#}%)");
        }
        // The money line appears only when the proof carries a value impact.
        if (proof.ValueImpact is { } impact)
            sb.AppendLine($"Деньги: {impact.ImpactHours:0} ч под риском, затронуто кейсов: {impact.ImpactedCases}.");
        // The computation time uses the round-trip "O" format; the window bounds show dates only.
        sb.AppendLine(
            $"Пересчитано: {proof.ComputedAtUtc:O}; окно: {proof.WindowFromUtc:yyyy-MM-dd} — {proof.WindowToUtc:yyyy-MM-dd}.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the header, lens and scope lines first, then the rows. The empty-result case returns
    /// early with only the header and scope. The None dimension prints only the first row's value.
    /// </summary>
    private static string FormatMetricResult(MetricQuerySpec spec, MetricResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine(
            $"{ProcessMetricsCatalog.MeasureLabel(spec.Measure)} " +
            $"(окно: {spec.FromUtc:yyyy-MM-dd} — {spec.ToUtc:yyyy-MM-dd}; движок: {result.Provenance.Engine}):");
        sb.AppendLine(
            $"Линза: {spec.ObjectType}; период: {spec.FromUtc:O} — {spec.ToUtc:O}; " +
            $"режим: {spec.PeriodMode}.");

        // Охват и усечение: усечённая выборка не выдаётся за всю историю.
        if (result.Provenance.Scope is { } scope)
            sb.AppendLine(
                $"Охват: {scope.CaseCount} кейсов, {scope.EventCount} событий. " +
                (scope.Complete
                    ? "Выборка полная."
                    : "Выборка усечена лимитом загрузки; число относится только к загруженным данным."));
        // The graph selection is written as JSON so the model can cite the exact scope.
        if (spec.GraphSelection is { } graphSelection)
            sb.AppendLine($"Область графа: {JsonSerializer.Serialize(graphSelection, BlockJsonOptions)}");

        if (result.Rows.Count == 0)
        {
            sb.AppendLine("Данных нет (пустое окно или фильтр ничего не оставил).");
            return sb.ToString();
        }

        // With no dimension, the first row holds the single total.
        if (spec.Dimension == ProcessDimension.None)
        {
            sb.AppendLine(FormatValue(spec.Measure, result.Rows[0].Value));
            return sb.ToString();
        }

        // With 40 rows, 25 are listed and the next line reports 15 more.
        foreach (var row in result.Rows.Take(MaxRowsInAnswer))
            sb.AppendLine($"- {row.DimensionKey}: {FormatValue(spec.Measure, row.Value)}");

        if (result.Rows.Count > MaxRowsInAnswer)
            sb.AppendLine($"… и ещё {result.Rows.Count - MaxRowsInAnswer} строк (сузьте фильтром или TopN).");
        return sb.ToString();
    }

    /// <summary>
    /// ReworkRate is a fraction shown as a percent, e.g. 0.25 becomes "25%". Other measures keep at
    /// most one decimal, e.g. 12.345 becomes "12.3".
    /// </summary>
    private static string FormatValue(ProcessMeasure measure, double value) =>
        measure == ProcessMeasure.ReworkRate
            ? $"{value * 100:0.#}%"
            : value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null rather than an empty list, so callers add no filter. For example, "«Approve» |
    /// Check|" yields Approve and Check.
    /// </summary>
    private static IReadOnlyList<string>? SplitFilterValues(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var values = raw.Split(FilterSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => value.Trim(QuoteCharacters).Trim())
            .Where(value => value.Length > 0)
            .ToArray();
        // Input made only of separators or quote marks also ends as null.
        return values.Length == 0 ? null : values;
    }

    /// <summary>
    /// Missing or unparsable bounds become the Unix epoch and the current UTC time, which is why
    /// callers validate explicit text first.
    /// </summary>
    private static (DateTime FromUtc, DateTime ToUtc) ResolveWindow(string? from, string? to)
    {
        var fromUtc = TryParseUtc(from) ?? DateTime.UnixEpoch;
        var toUtc = TryParseUtc(to) ?? DateTime.UtcNow;
        return (fromUtc, toUtc);
    }

    /// <summary>
    /// Text without an offset is read as UTC; text with an offset is converted to UTC. Null or
    /// unparsable input gives null.
    /// </summary>
    private static DateTime? TryParseUtc(string? raw)
    {
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
            return null;
        return parsed;
    }

    /// <summary>
    /// Any verdict other than the three known ones is labeled unavailable.
    /// </summary>
    private static string VerdictLabel(ProofVerdict verdict) => verdict switch
    {
        ProofVerdict.Confirmed => "ПОДТВЕРЖДАЕТСЯ",
        ProofVerdict.Weakened => "ОСЛАБЛА",
        ProofVerdict.NotConfirmed => "НЕ ПОДТВЕРЖДАЕТСЯ",
        _ => "НЕДОСТУПНО (тип находки пока без резолвера)"
    };

    /// <summary>
    /// Any status other than the three known ones is labeled informational.
    /// </summary>
    private static string FactStatusLabel(ProofFactStatus status) => status switch
    {
        ProofFactStatus.Holds => "держится",
        ProofFactStatus.Weakened => "ослаб",
        ProofFactStatus.Failed => "не подтверждён",
        _ => "справочно"
    };
}
