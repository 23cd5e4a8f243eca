/*
 * Builds a read-only text report on one case of the current business process. AnalyzeCase checks
 * the id and CurrentBusinessProcessId, turns the optional from/to strings into a UTC window, and
 * loads all case-lens traces in that window through WindowTraceBuilder. It then picks the
 * requested trace and tries to build the process DFG over the same window, lens and event cap.
 * BuildReport combines the case's path, total time and rework, a comparison of each transition
 * with the DFG edge statistics, and the share of cases following the same variant. Every failure
 * returns a message string; a failed DFG build only drops the comparison section.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Tool «Разобрать кейс»: read-only разбор трассы конкретного кейса (case id). Трассы строятся через
/// <see cref="WindowTraceBuilder" />, граф процесса — через <see cref="IDfgWindowService" />; ответ —
/// текстовая сводка: путь, время, доработки, узкие места и типичность пути.
/// </summary>
public sealed class CaseAnalysisTool(
    IDfgWindowService dfgWindowService,
    IOcelEventStore ocelStore,
    ILogger<CaseAnalysisTool> logger)
{
    /// <summary>
    /// The same lens, window and MaxEvents go to both the trace builder and the DFG service, so the
    /// case is compared against statistics over the same event set.
    /// </summary>
    private const string CaseLens = "Case";
    private const int MaxEvents = 5_000_000;
    /// <summary>
    /// Caps how many prefix-matching ids NotFoundMessage suggests.
    /// </summary>
    private const int MaxSuggestions = 5;
    /// <summary>
    /// A transition is marked slow when it takes at least twice the edge median but does not exceed
    /// P95.
    /// </summary>
    private const double SlowFactorThreshold = 2.0;

    /// <summary>
    /// Текущий бизнес-процесс, в окне которого разбирается кейс.
    /// </summary>
    public Guid CurrentBusinessProcessId { get; set; }

    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(AnalyzeCase);
    }

    [Description(
        "Разобрать конкретный кейс процесса по его id: полная трасса (шаги с временами и задержками), " +
        "сквозное время, доработки (повторные активности), узкие места (какие переходы этого кейса заметно " +
        "дольше медианы того же перехода по всему процессу) и типичность пути (сколько кейсов идут тем же " +
        "вариантом). READ-only. Работает и для коротких кейсов из 1-2 событий — трасса любой длины " +
        "анализируема. Параметры from/to (ISO 8601) задают временное окно; если опущены — весь доступный " +
        "период. Возвращает текстовую сводку по кейсу.")]
    public async Task<string> AnalyzeCase(
        [Description("Идентификатор кейса — как он показан на графе/в пикере кейсов (object_id case-линзы).")] string caseId,
        [Description("Начало окна (ISO 8601, например 2026-01-01). Опционально — по умолчанию весь период.")] string? from = null,
        [Description("Конец окна (ISO 8601, например 2026-02-01). Опционально — по умолчанию весь период.")] string? to = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(caseId))
        {
            return "Не указан id кейса — передайте идентификатор кейса, который нужно разобрать.";
        }

        if (CurrentBusinessProcessId == Guid.Empty)
        {
            return "Не определён бизнес-процесс для разбора кейса — откройте страницу конкретного процесса.";
        }

        // The trimmed id is used both for matching and in the not-found message.
        var normalizedCaseId = caseId.Trim();
        var (fromUtc, toUtc) = ResolveWindow(from, to);

        IReadOnlyList<EventTrace> traces;
        try
        {
            // All traces of the window are loaded, not just this case, because variant typicality
            // and the not-found suggestions need the whole set.
            traces = await WindowTraceBuilder.BuildAsync(ocelStore, CurrentBusinessProcessId, fromUtc, toUtc, CaseLens, MaxEvents, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "AnalyzeCase: ошибка построения трасс для BP {BusinessProcessId}", CurrentBusinessProcessId);
            return $"Не удалось получить трассы кейсов: {ex.Message}";
        }

        // This check also guarantees allTraces is non-empty later, so the share in
        // AppendVariantTypicality never divides by zero.
        if (traces.Count == 0)
        {
            return "За выбранный период нет событий процесса — разбирать нечего.";
        }

        // An exact ordinal match wins. The case-insensitive match is tried only when no exact one
        // exists, and then the first in trace order is taken.
        var trace = traces.FirstOrDefault(candidate => string.Equals(candidate.CaseId, normalizedCaseId, StringComparison.Ordinal))
            ?? traces.FirstOrDefault(candidate => string.Equals(candidate.CaseId, normalizedCaseId, StringComparison.OrdinalIgnoreCase));

        if (trace is null)
        {
            return NotFoundMessage(normalizedCaseId, traces);
        }

        // Stays null if the DFG build throws; the report is still produced without the process
        // comparison.
        DirectlyFollowsGraph? dfg = null;
        try
        {
            var enriched = await dfgWindowService.BuildEnrichedAsync(
                CurrentBusinessProcessId, fromUtc, toUtc, CaseLens, MaxEvents, cancellationToken);
            dfg = enriched.Graph;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "AnalyzeCase: ошибка построения DFG для BP {BusinessProcessId}", CurrentBusinessProcessId);
        }

        return BuildReport(trace, traces, dfg, DescribeWindow(from, to));
    }

    private static string BuildReport(EventTrace trace, IReadOnlyList<EventTrace> allTraces, DirectlyFollowsGraph? dfg, string windowDescription)
    {
        // Events are used in the order the trace supplies them; deltas and the total are
        // differences between neighbouring and end events.
        var events = trace.Events;
        var builder = new StringBuilder();

        builder.AppendLine($"Кейс «{trace.CaseId}» (окно: {windowDescription}):");
        builder.AppendLine();
        builder.AppendLine($"Путь кейса ({events.Count} событий):");
        for (var index = 0; index < events.Count; index++)
        {
            var activityEvent = events[index];
            var line = $"  {index + 1}. {activityEvent.ActivityName} — {activityEvent.Timestamp:yyyy-MM-dd HH:mm} UTC";
            if (index > 0)
            {
                var delta = activityEvent.Timestamp - events[index - 1].Timestamp;
                line += $" (+{FormatDuration(delta)} от предыдущего шага)";
            }

            builder.AppendLine(line);
        }

        // For a one-event case the total is zero and prints as "0мин".
        var total = events[^1].Timestamp - events[0].Timestamp;
        var distinctSteps = events.Select(activityEvent => activityEvent.ActivityName).Distinct(StringComparer.Ordinal).Count();
        // Counts extra visits, e.g. A,B,A,C,A has 5 events and 3 distinct names, giving 2 repeats,
        // which DescribeRework lists as "A ×3".
        var repeats = events.Count - distinctSteps;

        builder.AppendLine();
        builder.AppendLine($"Сквозное время: {FormatDuration(total)}.");
        builder.AppendLine(repeats > 0
            ? $"Доработки: {repeats} повторных посещений активностей ({DescribeRework(events)})."
            : "Доработок нет — ни одна активность не повторяется.");

        AppendTransitionComparison(builder, events, dfg);
        AppendVariantTypicality(builder, trace, allTraces);

        return builder.ToString().TrimEnd();
    }

    private static void AppendTransitionComparison(StringBuilder builder, IReadOnlyList<ActivityEvent> events, DirectlyFollowsGraph? dfg)
    {
        // A single event has no transition to compare, so this section is replaced by a note.
        if (events.Count < 2)
        {
            builder.AppendLine();
            builder.AppendLine("Переходов в кейсе нет (одно событие) — узкие места считать не на чем.");
            return;
        }

        if (dfg is null || dfg.Edges.Count == 0)
        {
            builder.AppendLine();
            builder.AppendLine("Сравнение с процессом недоступно (граф процесса не построился) — выше только факты самого кейса.");
            return;
        }

        // Grouping by (Source, Target) before ToDictionary keeps the first edge of any duplicate
        // pair, where a plain ToDictionary would throw on the repeated key.
        var edgeByPair = dfg.Edges
            .GroupBy(edge => (edge.Source, edge.Target))
            .ToDictionary(group => group.Key, group => group.First());

        builder.AppendLine();
        builder.AppendLine("Переходы кейса на фоне процесса:");

        for (var index = 1; index < events.Count; index++)
        {
            var source = events[index - 1].ActivityName;
            var target = events[index].ActivityName;
            var actual = events[index].Timestamp - events[index - 1].Timestamp;

            // A transition absent from the aggregated graph is still listed with its own duration.
            if (!edgeByPair.TryGetValue((source, target), out var edge))
            {
                builder.AppendLine($"  - {source} → {target}: {FormatDuration(actual)}; " +
                                   "в агрегированном графе процесса этот переход отсутствует (редкий/нетипичный маршрут).");
                continue;
            }

            var baseline = $"  - {source} → {target}: {FormatDuration(actual)} " +
                           $"(медиана по процессу {FormatDuration(edge.MedianDuration)}, " +
                           $"P95 {FormatDuration(edge.P95Duration)}, встречается {edge.Frequency} раз)";

            // The P95 check comes first, and zero statistics disable each check. With a median of
            // 1h and a P95 of 5h, 6h is flagged above P95, 3h prints "slower by 3.0 times", and
            // 1.5h gets no remark.
            if (edge.P95Duration > TimeSpan.Zero && actual > edge.P95Duration)
            {
                baseline += " — ⚠ дольше P95, явное узкое место этого кейса";
            }
            else if (edge.MedianDuration > TimeSpan.Zero && actual >= edge.MedianDuration * SlowFactorThreshold)
            {
                baseline += $" — медленнее медианы в {(actual / edge.MedianDuration):F1} раза";
            }

            builder.AppendLine(baseline);
        }
    }

    private static void AppendVariantTypicality(StringBuilder builder, EventTrace trace, IReadOnlyList<EventTrace> allTraces)
    {
        // Two traces share a variant only when their whole activity sequences are identical in
        // order. The case itself is counted, so the result is at least 1. For example, 12 of 40
        // cases gives 30.0%.
        var fingerprint = VariantFingerprint(trace);
        var sameVariant = allTraces.Count(candidate => string.Equals(VariantFingerprint(candidate), fingerprint, StringComparison.Ordinal));
        var share = 100.0 * sameVariant / allTraces.Count;

        builder.AppendLine();
        builder.AppendLine($"Типичность пути: этим же вариантом ({string.Join(" → ", trace.Events.Select(activityEvent => activityEvent.ActivityName))}) " +
                           $"идут {sameVariant} из {allTraces.Count} кейсов ({share.ToString("F1", CultureInfo.InvariantCulture)}%).");
    }

    /// <summary>
    /// Activity names are joined with a separator character so a whole sequence compares as one
    /// string.
    /// </summary>
    private static string VariantFingerprint(EventTrace trace)
        => string.Join("␟", trace.Events.Select(activityEvent => activityEvent.ActivityName));

    private static string DescribeRework(IReadOnlyList<ActivityEvent> events)
    {
        var repeated = events
            .GroupBy(activityEvent => activityEvent.ActivityName, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => $"{group.Key} ×{group.Count()}");

        return string.Join(", ", repeated);
    }

    private static string NotFoundMessage(string caseId, IReadOnlyList<EventTrace> traces)
    {
        var builder = new StringBuilder();
        builder.Append($"Кейс «{caseId}» не найден среди {traces.Count} кейсов периода.");

        // Suggestions are ids that start with the given id, ignoring case, taken in trace order up
        // to MaxSuggestions.
        var similar = traces
            .Where(candidate => candidate.CaseId.StartsWith(caseId, StringComparison.OrdinalIgnoreCase))
            .Take(MaxSuggestions)
            .Select(candidate => candidate.CaseId)
            .ToList();

        if (similar.Count > 0)
        {
            builder.Append($" Похожие id: {string.Join(", ", similar)}.");
        }
        else
        {
            builder.Append(" Проверьте id (регистр/пробелы) или расширьте временное окно.");
        }

        return builder.ToString();
    }

    private static (DateTime FromUtc, DateTime ToUtc) ResolveWindow(string? from, string? to)
    {
        // A missing or unparsable bound becomes an open bound (MinValue or MaxValue), so the
        // window then covers the whole available period on that side.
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

        // A date without an offset, such as "2026-01-01", is read as UTC midnight, and a value
        // with an offset is converted to UTC.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string DescribeWindow(string? from, string? to)
    {
        // Shows the raw input strings, not the parsed values.
        if (string.IsNullOrWhiteSpace(from) && string.IsNullOrWhiteSpace(to))
        {
            return "весь период";
        }

        var fromPart = string.IsNullOrWhiteSpace(from) ? "начало" : from;
        var toPart = string.IsNullOrWhiteSpace(to) ? "конец" : to;
        return $"{fromPart} … {toPart}";
    }

    /// <summary>
    /// Picks the largest unit reached. 36h prints "1.5д", 90 minutes prints "1.5ч", and 45 minutes
    /// prints "45мин". A negative span fails both checks and prints in minutes.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalDays >= 1)
        {
            return $"{duration.TotalDays.ToString("F1", CultureInfo.InvariantCulture)}д";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{duration.TotalHours.ToString("F1", CultureInfo.InvariantCulture)}ч";
        }

        return $"{duration.TotalMinutes.ToString("F0", CultureInfo.InvariantCulture)}мин";
    }
}
