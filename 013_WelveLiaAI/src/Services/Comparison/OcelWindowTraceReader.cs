using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Mining.Models;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Читает фактические события фазы «после»: OCEL 2.0 из ClickHouse внутри
/// календарного окна, в разрезе case type процесса, и сшивает их в трейсы
/// <see cref="EventTrace"/> по связке событий с объектами. Чтение идёт через
/// <see cref="IOcelEventStore"/>.
/// </summary>
public sealed class OcelWindowTraceReader
{
    private readonly IOcelEventStore _ocelStore;
    private readonly IProcessScopeResolver _scopeResolver;
    private readonly ILogger<OcelWindowTraceReader> _logger;

    /// <summary>Верхняя граница выборки из ClickHouse в пределах окна.</summary>
    public const int WindowEventLimit = 100_000;

    public OcelWindowTraceReader(
        IOcelEventStore ocelStore,
        IProcessScopeResolver scopeResolver,
        ILogger<OcelWindowTraceReader> logger)
    {
        _ocelStore = ocelStore;
        _scopeResolver = scopeResolver;
        _logger = logger;
    }

    /// <summary>
    /// Читает события окна и сшивает их в трейсы по case type процесса.
    /// Если события пришли без привязки к кейсу объекта (n:m без case-type),
    /// ключом трейса становится сам id события — каждое событие превращается
    /// в одиночный трейс; discovery при этом отработает, но DFG будет
    /// вырожденным.
    /// </summary>
    public async Task<WindowReadResult> ReadWindowAsync(
        Guid businessProcessId,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken,
        PeriodScopeMode mode = PeriodScopeMode.SinglePeriod)
    {
        ProcessScope scope = await _scopeResolver.ResolveAsync(businessProcessId, cancellationToken);

        IReadOnlyList<Models.Ocel.OcelEvent> events = await PeriodScopedEventReader.ReadAsync(
            _ocelStore,
            businessProcessId,
            scope.MaterializedCaseObjectType,
            from,
            to,
            WindowEventLimit,
            mode,
            cancellationToken);

        if (events.Count == 0)
        {
            _logger.LogInformation(
                "OcelWindowTraceReader: нет событий для project {BusinessProcessId} в окне {From}..{To}",
                businessProcessId,
                from,
                to);

            return new WindowReadResult(Array.Empty<EventTrace>(), IsTruncated: false);
        }

        // Checked before the activity filter, because filtering shrinks the count. Reaching the
        // limit exactly also counts as truncated, since more events may exist beyond it.
        bool isTruncated = events.Count >= WindowEventLimit;

        if (isTruncated)
        {
            _logger.LogWarning(
                "OcelWindowTraceReader: достигнут лимит {Limit} событий окна для project {BusinessProcessId} — снапшот неполон. TODO: серверная агрегация в ClickHouse (Фаза 2).",
                WindowEventLimit,
                businessProcessId);
        }

        // Optional activity filter: when empty, all activities are included.
        if (scope.InScopeActivities.Count > 0)
        {
            // Events filtered out here are also left out of the case-link lookup below, so they
            // never appear in any trace.
            events = events
                .Where(occurredEvent => scope.InScopeActivities.Contains(occurredEvent.Activity))
                .ToList();
        }

        // Сшивка по case type процесса: «case link.event_id == event.event_id
        // AND case link.object_type == materialized_case_object_type».
        IReadOnlyList<Guid> eventIds = events.Select(occurredEvent => occurredEvent.EventId).ToList();
        IReadOnlyList<Models.Ocel.OcelEventObject> eventLinks =
            await _ocelStore.GetEventObjectsByEventIdsAsync(businessProcessId, eventIds, cancellationToken);
        // If an event links to several objects of the case type, only the first link the store
        // returns is used. The event joins one trace and is never split across cases.
        Dictionary<Guid, string> caseByEvent = eventLinks
            .Where(link => link.ObjectType == scope.MaterializedCaseObjectType)
            .GroupBy(link => link.EventId)
            .ToDictionary(group => group.Key, group => group.First().ObjectId);

        // Events without a case link are keyed by their own event id and become single-event
        // traces. An empty window never reaches this point, because the early return above skips
        // the link query.
        List<EventTrace> traces = events
            .GroupBy(occurredEvent => caseByEvent.TryGetValue(occurredEvent.EventId, out string? caseId)
                ? caseId
                : occurredEvent.EventId.ToString())
            .Select(group => new EventTrace(
                CaseId: group.Key,
                Events: group
                    .OrderBy(occurredEvent => occurredEvent.Timestamp)
                    .Select(occurredEvent => new ActivityEvent(
                        ActivityName: occurredEvent.Activity,
                        Timestamp: occurredEvent.Timestamp,
                        EndTimestamp: null,
                        Duration: occurredEvent.DurationSeconds is null
                            ? null
                            : TimeSpan.FromSeconds(occurredEvent.DurationSeconds.Value),
                        Attributes: occurredEvent.Metadata))
                    .ToList()))
            .ToList();

        _logger.LogInformation(
            "OcelWindowTraceReader: {EventCount} событий → {TraceCount} трейсов для project {BusinessProcessId}",
            events.Count,
            traces.Count,
            businessProcessId);

        return new WindowReadResult(traces, isTruncated);
    }
}
