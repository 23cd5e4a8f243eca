/*
 * Exposes three read-only AI tool functions that analyse the activity chains a user selected on a
 * process graph. They read the chains and the business-process id from two settable properties,
 * which a caller must fill before the model invokes them. Each function first returns a fixed
 * guidance message when no chain or no process is set. Then, depending on the function, it queries
 * a directly-follows graph for per-step frequencies and durations, scans case traces for each
 * chain as an ordered subsequence, or resolves the process's intent map. Optional from/to strings
 * become a UTC window, and exceptions from the backing services are logged and returned as text,
 * so the model always gets a string answer.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Tools анализа ВЫБРАННОЙ пользователем в UI цепочки активностей процесса.
///
/// Цепочка — упорядоченная последовательность ≥2 активностей, которую пользователь отметил
/// на графе процесса (например «Загружена выгрузка → Отозвано»), без обязательности идти
/// от начала до конца процесса.
/// Все ответы строятся от реальной переданной цепочки, а не выдуманной максимальной.
///
/// <see cref="CurrentChains"/> — цепочки выбора, <see cref="CurrentBusinessProcessId"/> — процесс
/// из <see cref="AiToolContext"/>.
///
/// Интерпретация проходов (READ-only):
/// <list type="bullet">
/// <item><description><b>stats</b> — частота прямого следования, средняя/медианная длительность и
/// признак rework для каждой пары соседних активностей цепочки, по окну.</description></item>
/// <item><description><b>traces</b> — число и примеры кейсов, чья трасса содержит цепочку В УКАЗАННОМ
/// ПОРЯДКЕ (подпоследовательность), throughput каждого кейса.</description></item>
/// <item><description><b>conformance</b> — соответствие эталону (BPMN-карта процесса). Бизнес-процесс
/// резолвится в карту намерения, но numeric per-chain conformance пока не считается —
/// tool честно сообщает об этом и ничего не выдумывает.</description></item>
/// </list>
/// </summary>
public sealed class ChainAnalysisTool
{
    private IDfgWindowService _dfgWindowService;
    private IOcelEventStore _ocelStore;
    private IIntentMapResolver _intentMapResolver;
    private ILogger<ChainAnalysisTool> _logger;

    /// <summary>
    /// The same lens name goes to the graph, trace and intent-map calls, so all three answers are
    /// computed over one case notion; MaxEvents caps how many events a single request may load.
    /// </summary>
    private const string CaseLens = "Case";
    private const int MaxEvents = 5_000_000;
    /// <summary>
    /// Serves both as the parameter default and as the replacement when a caller passes zero or a
    /// negative limit.
    /// </summary>
    private const int DefaultTraceLimit = 50;

    public ChainAnalysisTool(
        IDfgWindowService dfgWindowService,
        IOcelEventStore ocelStore,
        IIntentMapResolver intentMapResolver,
        ILogger<ChainAnalysisTool> logger)
    {
        _dfgWindowService = dfgWindowService;
        _ocelStore = ocelStore;
        _intentMapResolver = intentMapResolver;
        _logger = logger;
        // Starting with an empty list lets the Count guards work before a caller assigns any
        // chains.
        CurrentChains = [];
    }

    /// <summary>Цепочки выбора (каждая ≥2 упорядоченных активностей).</summary>
    public IReadOnlyList<IReadOnlyList<string>> CurrentChains { get; set; }

    /// <summary>Процесс из <see cref="AiToolContext"/>; <see cref="Guid.Empty"/> — не определён.</summary>
    public Guid CurrentBusinessProcessId { get; set; }

    public IEnumerable<AITool> AsAITools()
    {
        // AIFunctionFactory.Create turns each method into a callable function whose name and
        // Description attributes form what the model sees when choosing a tool.
        yield return AIFunctionFactory.Create(GetChainStats);
        yield return AIFunctionFactory.Create(GetChainTraces);
        yield return AIFunctionFactory.Create(GetChainConformance);
    }

    [Description("Посчитать статистику вдоль каждой выбранной пользователем цепочки процесса. " +
                 "Для каждой пары соседних активностей цепочки берёт из DFG: частоту прямого следования " +
                 "(directly-follows), среднюю и медианную длительность перехода, признак доработки (rework). " +
                 "READ-only. Параметры from/to (ISO 8601, yyyy-MM-dd или полный) задают временное окно; " +
                 "если опущены — анализируется весь доступный период. " +
                 "Возвращает текстовую сводку по цепочкам.")]
    public async Task<string> GetChainStats(
        [Description("Начало окна (ISO 8601, например 2026-01-01). Опционально — по умолчанию весь период.")] string? from = null,
        [Description("Конец окна (ISO 8601, например 2026-02-01). Опционально — по умолчанию весь период.")] string? to = null,
        CancellationToken cancellationToken = default)
    {
        // The chain check runs before the process check, so when both are missing the model is
        // asked for a chain first.
        if (CurrentChains.Count == 0)
        {
            return NoChainsMessage();
        }

        if (CurrentBusinessProcessId == Guid.Empty)
        {
            return NoBusinessProcessMessage();
        }

        var (fromUtc, toUtc) = ResolveWindow(from, to);

        DirectlyFollowsGraph graph;
        try
        {
            // The graph is built for the resolved window; its edges and nodes are keyed by
            // activity names, which is what the chain entries are matched against below.
            var result = await _dfgWindowService.BuildEnrichedAsync(
                CurrentBusinessProcessId,
                fromUtc,
                toUtc,
                CaseLens,
                MaxEvents,
                cancellationToken);
            graph = result.Graph;
        }
        catch (Exception ex)
        {
            // Every exception is converted into a reply string, so a failing graph service ends
            // the tool call with an explanation instead of an exception.
            _logger.LogError(ex, "GetChainStats: ошибка построения DFG для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось построить граф процесса: {ex.Message}";
        }

        // With no nodes there are no edges either, so every step would report a missing
        // transition; a single window-level message replaces that.
        if (graph.Nodes.Count == 0)
        {
            return "За выбранный период нет событий процесса — статистику по цепочкам посчитать не на чём.";
        }

        // Lookup is by the exact (Source, Target) pair; ToDictionary throws on a repeated key, so
        // each pair must appear at most once in graph.Edges.
        var edgesByPair = graph.Edges.ToDictionary(
            edge => (edge.Source, edge.Target),
            edge => edge);
        // Grouping by name tolerates several nodes sharing one activity name, keeping the first
        // one's rework score.
        var nodesByName = graph.Nodes
            .GroupBy(node => node.ActivityName)
            .ToDictionary(group => group.Key, group => group.First());

        var sb = new StringBuilder();
        sb.AppendLine($"Статистика по {CurrentChains.Count} цепочкам процесса (окно: {DescribeWindow(from, to)}):");

        for (var chainIndex = 0; chainIndex < CurrentChains.Count; chainIndex++)
        {
            var chain = CurrentChains[chainIndex];
            sb.AppendLine();
            sb.AppendLine($"Цепочка {chainIndex + 1}: {string.Join(" → ", chain)}");

            // A chain of n activities gives n-1 steps, e.g. A → B → C yields A → B and B → C; only
            // direct edges count, so a step whose cases always pass through some other activity in
            // between is reported as having no transition.
            for (var step = 0; step < chain.Count - 1; step++)
            {
                var fromActivity = chain[step];
                var toActivity = chain[step + 1];
                if (edgesByPair.TryGetValue((fromActivity, toActivity), out var edge))
                {
                    // The rework note describes the step's target activity and appears only when
                    // its score is above zero.
                    var rework = nodesByName.TryGetValue(toActivity, out var node) && node.ReworkScore > 0
                        ? $", доработка target={node.ReworkScore:F2}"
                        : "";
                    sb.AppendLine($"  - {fromActivity} → {toActivity}: {edge.Frequency} раз, " +
                                  $"avg={FormatDuration(edge.AvgDuration)}, median={FormatDuration(edge.MedianDuration)}{rework}");
                }
                else
                {
                    sb.AppendLine($"  - {fromActivity} → {toActivity}: прямого перехода в данных НЕТ " +
                                  "(в этом периоде кейсы так не ходили).");
                }
            }
        }

        // TrimEnd strips the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    [Description("Найти кейсы, чья трасса содержит активности цепочки В УКАЗАННОМ ПОРЯДКЕ " +
                 "(подпоследовательность, между шагами цепочки могут быть другие активности). " +
                 "READ-only. Для каждой цепочки возвращает число подходящих кейсов, примеры их id, " +
                 "время начала/конца и throughput (от первой до последней активности кейса). " +
                 "Параметр limit ограничивает число примеров кейсов на цепочку (по умолчанию 50). " +
                 "Окно [from, to] опционально (ISO 8601).")]
    public async Task<string> GetChainTraces(
        [Description("Максимум примеров кейсов на цепочку (по умолчанию 50).")] int limit = DefaultTraceLimit,
        [Description("Начало окна (ISO 8601). Опционально — по умолчанию весь период.")] string? from = null,
        [Description("Конец окна (ISO 8601). Опционально — по умолчанию весь период.")] string? to = null,
        CancellationToken cancellationToken = default)
    {
        if (CurrentChains.Count == 0)
        {
            return NoChainsMessage();
        }

        if (CurrentBusinessProcessId == Guid.Empty)
        {
            return NoBusinessProcessMessage();
        }

        // Clamps the example count: 0 or -5 becomes 50, 1000 becomes 500, 20 stays 20.
        var exampleLimit = limit <= 0 ? DefaultTraceLimit : Math.Min(limit, 500);
        var (fromUtc, toUtc) = ResolveWindow(from, to);

        IReadOnlyList<EventTrace> traces;
        try
        {
            traces = await WindowTraceBuilder.BuildAsync(
                _ocelStore,
                CurrentBusinessProcessId,
                fromUtc,
                toUtc,
                CaseLens,
                MaxEvents,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetChainTraces: ошибка построения трасс для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось получить трассы кейсов: {ex.Message}";
        }

        if (traces.Count == 0)
        {
            return "За выбранный период нет кейсов процесса.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Кейсы по {CurrentChains.Count} цепочкам (всего кейсов в периоде: {traces.Count}, " +
                      $"окно: {DescribeWindow(from, to)}):");

        for (var chainIndex = 0; chainIndex < CurrentChains.Count; chainIndex++)
        {
            var chain = CurrentChains[chainIndex];
            // Every trace is tested against every chain, and the match count covers all matching
            // cases; exampleLimit only trims the printed list.
            var matched = traces.Where(trace => ContainsOrderedSubsequence(trace.Events, chain)).ToList();

            sb.AppendLine();
            sb.AppendLine($"Цепочка {chainIndex + 1} ({string.Join(" → ", chain)}): подходящих кейсов {matched.Count}.");

            if (matched.Count == 0)
            {
                sb.AppendLine("  Ни один кейс не проходит цепочку в указанном порядке.");
                continue;
            }

            var examples = matched.Take(exampleLimit).ToList();
            foreach (var trace in examples)
            {
                // A matched trace holds at least as many events as the chain, so both indexes
                // exist; throughput spans the first and last events of the whole case in list
                // order, not just the chain's part.
                var firstTs = trace.Events[0].Timestamp;
                var lastTs = trace.Events[^1].Timestamp;
                var throughput = lastTs - firstTs;
                sb.AppendLine($"  - кейс {trace.CaseId}: {trace.Events.Count} событий, " +
                              $"начало {firstTs:yyyy-MM-dd HH:mm} UTC, конец {lastTs:yyyy-MM-dd HH:mm} UTC, " +
                              $"throughput={FormatDuration(throughput)}");
            }

            // Printed only when the limit actually hid some matching cases.
            if (matched.Count > examples.Count)
            {
                sb.AppendLine($"  ... и ещё {matched.Count - examples.Count} кейсов (показано {examples.Count} из {matched.Count}, " +
                              $"лимит {exampleLimit}).");
            }
        }

        return sb.ToString().TrimEnd();
    }

    [Description("Проверить соответствие выбранных цепочек эталонной карте намерения (intent map) бизнес-процесса. " +
                 "READ-only. Если эталон (BPMN-карта) для процесса не задан — честно сообщает об этом и НЕ выдумывает числа fitness/precision. " +
                 "Полноценный per-chain conformance с метриками будет добавлен, когда эталон задан.")]
    public async Task<string> GetChainConformance(CancellationToken cancellationToken = default)
    {
        if (CurrentChains.Count == 0)
        {
            return NoChainsMessage();
        }

        if (CurrentBusinessProcessId == Guid.Empty)
        {
            return NoBusinessProcessMessage();
        }

        IntentMapResolution resolution;
        try
        {
            // Resolution uses the same case lens as the other two tools.
            resolution = await _intentMapResolver.ResolveAsync(CurrentBusinessProcessId, CaseLens, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetChainConformance: ошибка резолва intent map для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось определить эталон процесса: {ex.Message}";
        }

        // Without a map id nothing is compared, and the reply states that no fitness or precision
        // numbers are produced.
        if (!resolution.IntentMapId.HasValue)
        {
            return "Карта намерения (эталон) для этого процесса не задана — соответствие цепочек проверить не с чем. " +
                   "Чтобы посчитать conformance, сначала привяжите к бизнес-процессу BPMN-эталон. " +
                   "Числа fitness/precision без эталона не выдумываются.";
        }

        // A draft map counts as not usable for checking; the reply asks for it to be published.
        if (resolution.IsDraft)
        {
            return $"Эталон процесса задан, но находится в статусе черновика (IntentMap={resolution.IntentMapId}). " +
                   "Проверка соответствия по черновику недоступна — опубликуйте эталон.";
        }

        // With a published map the reply only reports its id and points to the conformance panel;
        // the chains themselves are checked here just for presence.
        return $"Эталон процесса задан (IntentMap={resolution.IntentMapId}). " +
               "Детальный per-chain conformance (fitness/precision вдоль каждой цепочки) пока не реализован в этом tool-е — " +
               "используйте панель конформанса процесса для метрик по эталону.";
    }

    /// <summary>
    /// Подпоследовательность: activities трассы содержат chain как ПОДПОСЛЕДОВАТЕЛЬНОСТЬ
    /// (шаги chain идут по порядку, между ними могут быть любые другие активности).
    /// </summary>
    private static bool ContainsOrderedSubsequence(IReadOnlyList<ActivityEvent> events, IReadOnlyList<string> chain)
    {
        // Greedy scan: each event is compared only with the next unmatched chain step, and taking
        // the earliest match is enough for a subsequence test, e.g. events A, X, B, Y, C match
        // chain A → B → C at A, B and C.
        var step = 0;
        foreach (var activityEvent in events)
        {
            // Ordinal comparison makes names case- and culture-sensitive, so they must be spelled
            // exactly as in the event data.
            if (!string.Equals(activityEvent.ActivityName, chain[step], StringComparison.Ordinal))
            {
                continue;
            }

            step++;
            if (step == chain.Count)
            {
                return true;
            }
        }

        // Reached when the events run out before the last step matched, including when the trace
        // has no events.
        return false;
    }

    /// <summary>
    /// Окно по границам: если обе границы не заданы — весь период (0001-01-01 — 9999-12-31).
    /// Невалидная граница тихо игнорируется (остаётся из соответствующей бесконечности) —
    /// LLM должен передавать валидные ISO 8601, но tool не падает на мусоре.
    /// </summary>
    private static (DateTime FromUtc, DateTime ToUtc) ResolveWindow(string? from, string? to)
    {
        // A missing or unparseable bound falls back to the widest value on its side, so one valid
        // bound still narrows the window on that side only.
        var fromUtc = TryParseUtc(from) ?? DateTime.MinValue.ToUniversalTime();
        var toUtc = TryParseUtc(to) ?? DateTime.MaxValue.ToUniversalTime();
        return (fromUtc, toUtc);
    }

    private static DateTime? TryParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal converts
        // one with an offset to UTC; a date-only string becomes midnight UTC of that day.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string DescribeWindow(string? from, string? to)
    {
        // The description echoes the raw strings rather than the parsed values, so an unparseable
        // bound still appears here although ResolveWindow dropped it.
        if (string.IsNullOrWhiteSpace(from) && string.IsNullOrWhiteSpace(to))
        {
            return "весь период";
        }

        return $"{(string.IsNullOrWhiteSpace(from) ? "начало" : from)} … {(string.IsNullOrWhiteSpace(to) ? "конец" : to)}";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Picks the largest unit reaching 1: 36 hours gives "1.5д", 90 minutes gives "1.5ч", 45
        // minutes gives "45мин"; negative spans fall through to minutes.
        if (duration.TotalDays >= 1)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}д", duration.TotalDays);
        }

        if (duration.TotalHours >= 1)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}ч", duration.TotalHours);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0:F0}мин", duration.TotalMinutes);
    }

    /// <summary>
    /// Returned as a normal reply so the model can relay to the user that a chain must be selected
    /// on the graph.
    /// </summary>
    private static string NoChainsMessage()
    {
        return "Нет приложенных цепочек процесса. Пользователь не выбрал ни одной цепочки (≥2 активности) для анализа — " +
               "попросите выбрать цепочку на графе процесса.";
    }

    /// <summary>
    /// Also a reply rather than an error, telling the user to open a specific process page.
    /// </summary>
    private static string NoBusinessProcessMessage()
    {
        return "Не определён бизнес-процесс для анализа цепочек — откройте страницу конкретного процесса.";
    }
}
