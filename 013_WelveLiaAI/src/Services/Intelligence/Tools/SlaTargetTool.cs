/*
 * Proposes SLA duration targets for the current business process from its event log. The log is
 * read as case traces, and the process's saved KPI targets are loaded so that activities and
 * transitions that already have one are skipped. For each remaining candidate it takes the 95th
 * percentile of per-case durations, keeps the slowest few, and returns JSON blocks: an insight
 * plus an apply button carrying old and new targets together. CurrentBusinessProcessId must be set
 * before ProposeSlaTargets runs, and nothing is written to the database here.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Предлагает ПЛАН SLA-целей (нормативов) для процесса по данным: для самых медленных шагов
/// и передач считает P95 текущего времени и предлагает его как отправную планку. Возвращает
/// кнопку «Применить нормативы» — пользователь применяет по клику, запись не авто.
/// </summary>
public sealed class SlaTargetTool
{
    // Целевой перцентиль текущего времени: укладывается ~95% кейсов. Стартовая планка от
    // статистики — пользователь дальше ужесточает под целевой уровень сервиса.
    private const double TargetPercentile = 0.95;

    /// <summary>
    /// A candidate needs at least this many duration samples; with fewer, its percentile is treated
    /// as unreliable and dropped.
    /// </summary>
    private const int MinCases = 20;
    /// <summary>
    /// At most this many proposals per kind, so one call proposes up to ten targets.
    /// </summary>
    private const int TopCount = 5;
    /// <summary>
    /// Event cap passed to the trace builder for one call.
    /// </summary>
    private const int MaxEvents = 5_000_000;

    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Synthetic start and end markers are excluded from both activity and transition candidates.
    /// </summary>
    private static readonly string[] SyntheticLabels = { "▶ START", "■ END" };

    private readonly IOcelEventStore _ocelStore;
    private readonly AiDbContext _dbContext;
    private readonly ILogger<SlaTargetTool> _logger;

    public SlaTargetTool(IOcelEventStore ocelStore, AiDbContext dbContext, ILogger<SlaTargetTool> logger)
    {
        _ocelStore = ocelStore;
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Must be set by the caller before each use; Guid.Empty returns a "no process" anomaly block.
    /// </summary>
    public Guid CurrentBusinessProcessId { get; set; }

    public IEnumerable<AITool> AsAITools()
    {
        // The Description attribute on ProposeSlaTargets becomes the tool description seen by the
        // model.
        yield return AIFunctionFactory.Create(ProposeSlaTargets);
    }

    [Description("Предложить плановые SLA-нормативы процесса ПО ДАННЫМ: для самых медленных шагов и передач (handover) считает текущий P95 времени и предлагает его как стартовый норматив. Возвращает кнопку «Применить нормативы» — пользователь применяет по клику (запись не авто). Уже заданные нормативы сохраняются. Вызывай, когда пользователь просит «предложи SLA / нормативы / пороги», «какие SLA задать», «настрой пороги по данным».")]
    public async Task<string> ProposeSlaTargets(CancellationToken cancellationToken = default)
    {
        if (CurrentBusinessProcessId == Guid.Empty)
            return AnomalyBlock("Нет процесса", "Не определён бизнес-процесс — откройте страницу конкретного процесса.");

        IReadOnlyList<EventTrace> traces;
        try
        {
            // The window runs from the Unix epoch to the start of tomorrow (UTC), so the whole log
            // including today is read, grouped by the "Case" object type.
            traces = await WindowTraceBuilder.BuildAsync(_ocelStore, CurrentBusinessProcessId, DateTime.UnixEpoch,
                DateTime.UtcNow.Date.AddDays(1), "Case", MaxEvents, cancellationToken);
        }
        catch (Exception exception)
        {
            // Any trace-building failure is logged and turned into an anomaly block rather than
            // rethrown into the chat.
            _logger.LogWarning(exception, "ProposeSlaTargets: не удалось построить трассы для BP {Bp}", CurrentBusinessProcessId);
            return AnomalyBlock("Нет данных", "Не удалось прочитать журнал процесса для расчёта нормативов.");
        }

        if (traces.Count == 0)
            return AnomalyBlock("Нет данных", "В журнале нет кейсов для расчёта нормативов.");

        // Read-only query; the targets are only used for filtering and for the payload.
        var existing = await _dbContext.BusinessProcessKpiTargets.AsNoTracking()
            .Where(target => target.BusinessProcessId == CurrentBusinessProcessId).ToListAsync(cancellationToken);
        // Targets with a null Activity are ignored; names are compared ordinally, matching the
        // distinct step in ProposeActivities.
        var existingActivities = existing.Where(target => target.Kind == "activity-duration" && target.Activity != null)
            .Select(target => target.Activity!).ToHashSet(StringComparer.Ordinal);
        var existingTransitions = existing
            .Where(target => target.Kind == "transition-duration" && target.Activity != null && target.ToActivity != null)
            .Select(target => (target.Activity!, target.ToActivity!)).ToHashSet();

        var proposedActivities = ProposeActivities(traces, existingActivities);
        var proposedTransitions = ProposeTransitions(traces, existingTransitions);

        // Both lists empty: the message depends on whether targets already existed or the data was
        // simply too thin.
        if (proposedActivities.Count == 0 && proposedTransitions.Count == 0)
            return Serialize([new InsightBlock
            {
                Severity = "improvement",
                Title = "Нечего предложить",
                Description = existing.Count > 0
                    ? "Для самых медленных шагов и передач нормативы уже заданы либо данных недостаточно."
                    : "Недостаточно данных для надёжного расчёта нормативов (мало кейсов на шагах).",
            }]);

        // Existing targets are mapped to the same record and listed first, so the payload holds
        // the full set, old and new, while the label counts only new ones.
        var allTargets = existing.Select(target => new ProposedTarget(target.Kind, target.Name, target.TargetValue, target.Activity, target.ToActivity, target.ObjectType))
            .Concat(proposedActivities).Concat(proposedTransitions).ToList();
        var insight = new InsightBlock
        {
            Severity = "improvement",
            Title = "Предложение SLA по данным",
            Description =
            $"На основе текущего P95 предложил нормативы: {proposedActivities.Count} по шагам и {proposedTransitions.Count} по передачам (укладываются ~95% кейсов). " +
            "Это отправная точка — ужесточите под целевой уровень сервиса. " +
            (existing.Count > 0 ? $"Уже заданные нормативы ({existing.Count}) сохранятся." : ""),
        };
        var actions = new ActionsBlock
        {
            Actions =
            [
                new AiActionButton
                {
                    // Identifier the client uses to recognise the apply action.
                    Id = "apply-sla-targets",
                    Label = $"Применить нормативы ({proposedActivities.Count + proposedTransitions.Count})",
                    Style = "primary",
                    Payload = new Dictionary<string, JsonElement>
                    {
                        ["businessProcessId"] = JsonSerializer.SerializeToElement(CurrentBusinessProcessId, BlockJsonOptions),
                        ["targets"] = JsonSerializer.SerializeToElement(allTargets, BlockJsonOptions),
                    },
                },
            ],
        };
        return Serialize([insight, actions]);
    }

    /// <summary>
    /// Collects distinct real activity names not yet covered, scores each by the P95 of its
    /// per-case durations, and keeps the slowest TopCount. Example: one step with 30 samples and
    /// P95 12.04 becomes a target of 12.0; a step with 15 samples is dropped.
    /// </summary>
    private List<ProposedTarget> ProposeActivities(IReadOnlyList<EventTrace> traces, IReadOnlySet<string> covered)
    {
        var ranked = traces
            .SelectMany(trace => trace.Events.Select(activityEvent => activityEvent.ActivityName))
            .Where(name => !SyntheticLabels.Contains(name) && !covered.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .Select(activity =>
            {
                // Item2 of each result is used as the duration, and the number of results serves
                // as the case count checked against MinCases.
                var durations = ActivitySojournAnalyzer.CaseMaxSojourns(traces, activity).Select(sojourn => sojourn.Item2).ToList();
                return (Activity: activity, Value: Percentiles.Of(durations, TargetPercentile), Cases: durations.Count);
            })
            .Where(item => item.Cases >= MinCases && item.Value > 0)
            .OrderByDescending(item => item.Value)
            .Take(TopCount)
            .Select(item => new ProposedTarget("activity-duration", $"SLA: {item.Activity}", Math.Round(item.Value, 1), item.Activity, null, null));
        return ranked.ToList();
    }

    /// <summary>
    /// Finds every directly-following pair of different activities across the traces, then ranks
    /// the pairs with the same percentile, MinCases and TopCount rules as activities.
    /// </summary>
    private List<ProposedTarget> ProposeTransitions(IReadOnlyList<EventTrace> traces, IReadOnlySet<(string From, string To)> covered)
    {
        var pairs = new HashSet<(string From, string To)>();
        foreach (var trace in traces)
        {
            // Events are sorted by timestamp so that adjacency reflects the actual order of
            // execution.
            var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            for (var index = 0; index + 1 < events.Count; index++)
            {
                var from = events[index].ActivityName;
                var to = events[index + 1].ActivityName;
                // Self-loops are skipped: for events A, A, B only the pair (A, B) is recorded.
                if (from != to && !SyntheticLabels.Contains(from) && !SyntheticLabels.Contains(to) && !covered.Contains((from, to)))
                    pairs.Add((from, to));
            }
        }

        var ranked = pairs
            .Select(pair =>
            {
                // Each candidate pair is scored from the analyzer's per-case transition samples,
                // using Item2 as the duration.
                var sojourns = ActivitySojournAnalyzer.TransitionMaxSojourns(traces, pair.From, pair.To).Select(sojourn => sojourn.Item2).ToList();
                return (Pair: pair, Value: Percentiles.Of(sojourns, TargetPercentile), Cases: sojourns.Count);
            })
            .Where(item => item.Cases >= MinCases && item.Value > 0)
            .OrderByDescending(item => item.Value)
            .Take(TopCount)
            .Select(item => new ProposedTarget("transition-duration", $"SLA: {item.Pair.From} → {item.Pair.To}",
                Math.Round(item.Value, 1), item.Pair.From, item.Pair.To, null));
        return ranked.ToList();
    }

    /// <summary>
    /// Wraps a single error or "no data" message as an anomaly-severity insight.
    /// </summary>
    private static string AnomalyBlock(string title, string description) =>
        Serialize([new InsightBlock { Severity = "anomaly", Title = title, Description = description }]);

    /// <summary>
    /// All tool responses pass through this shared serializer with the camelCase, null-omitting
    /// options.
    /// </summary>
    private static string Serialize(IReadOnlyList<AiBlock> blocks) => JsonSerializer.Serialize(blocks, BlockJsonOptions);

    /// <summary>
    /// Shape of one target in the button payload; Kind is "activity-duration" or
    /// "transition-duration", and ToActivity is set only for transitions.
    /// </summary>
    private sealed record ProposedTarget(string Kind, string Name, double TargetValue, string? Activity, string? ToActivity, string? ObjectType);
}
