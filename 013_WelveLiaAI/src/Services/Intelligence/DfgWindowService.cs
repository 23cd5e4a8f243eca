/*
 * Loads event traces for one business process, object type and time window from the OCEL event
 * store, narrows them with a fixed chain of filters, and then either returns them or turns them
 * into an enriched directly-follows graph with a scope record of counts, truncation and timing.
 * Every window-based entry point goes through LoadFilteredTracesAsync, which counts events and
 * cases before any filter runs, so each scope can report both loaded and surviving totals. Graph
 * results are kept in the injected memory cache for two minutes, and empty results are not stored.
 * Analysis traces are never cached.
 */
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Mining.Models;
using Microsoft.Extensions.Caching.Memory;

namespace WelveLia.AI.Services.Intelligence;

public sealed class DfgWindowService : IDfgWindowService
{
    public DfgWindowService(
        IOcelEventStore ocelStore,
        IDfgEnrichmentService enrichment,
        IMemoryCache memoryCache,
        IDateTimeProvider? dateTimeProvider = null)
    {
        _ocel = ocelStore;
        _enrichment = enrichment;
        _cache = memoryCache;
        _clock = dateTimeProvider;
    }

    /// <summary>
    /// Uses the injected provider when one was supplied and falls back to the system clock
    /// otherwise, so tests can fix ComputedAtUtc.
    /// </summary>
    private DateTime UtcNow => _clock?.UtcNow ?? DateTime.UtcNow;

    public async Task<WindowGraphResult> BuildEnrichedAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        int maxEvents,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? excludeCaseIds = null,
        IReadOnlySet<string>? includeActivities = null,
        IReadOnlySet<string>? excludeActivities = null,
        Mining.Models.PeriodScopeMode mode = Mining.Models.PeriodScopeMode.ActivityAnchored,
        Models.Ocel.EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null)
    {
        var attrFp = attributeChain?.Fingerprint() ?? string.Empty;
        // The key holds every argument that changes the result, so requests that differ in any
        // filter, limit or scope mode get separate entries. Dates use the round-trip "O" format,
        // which keeps full precision and the DateTime kind. A null attribute chain adds an empty
        // segment.
        var cacheKey = $"dfg-window:{businessProcessId}:{objectType}:{fromUtc:O}:{toUtc:O}:{maxEvents}:scope{mode}:excl{CaseTraceFilter.Fingerprint(excludeCaseIds)}:inc{ActivityTraceFilter.Fingerprint(includeActivities)}:exc{ActivityTraceFilter.Fingerprint(excludeActivities)}:attr{attrFp}:incv{VariantTraceFilter.Fingerprint(includeVariants)}:excv{VariantTraceFilter.Fingerprint(excludeVariants)}:incc{CaseTraceFilter.Fingerprint(includeCases)}:excc{CaseTraceFilter.Fingerprint(excludeCases)}";
        // A cached null entry counts as a miss and is rebuilt.
        if (_cache.TryGetValue(cacheKey, out WindowGraphResult? cached) && cached is not null)
        {
            return cached;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        var loaded = await LoadFilteredTracesAsync(
            businessProcessId, fromUtc, toUtc, objectType, maxEvents, cancellationToken,
            excludeCaseIds, includeActivities, excludeActivities, mode, attributeChain,
            includeVariants, excludeVariants, includeCases, excludeCases);

        // With no surviving traces an empty graph is built directly and the enrichment service is
        // not called.
        var graph = loaded.Traces.Count == 0
            ? new DirectlyFollowsGraph(Array.Empty<DfgNode>(), Array.Empty<DfgEdge>())
            : EnrichFromTraces(businessProcessId, loaded.Traces);

        // Truncation is inferred from the pre-filter event count reaching the limit. With
        // maxEvents 1000 and exactly 1000 events loaded, the result is marked truncated even if
        // the store held nothing more. Later filtering never clears the flag.
        var truncated = loaded.LoadedEventCount >= maxEvents;
        var scope = new GraphScope
        {
            ObjectType = objectType,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Mode = mode,
            LoadedEventCount = loaded.LoadedEventCount,
            LoadedCaseCount = loaded.LoadedCaseCount,
            // Recomputed after all filters so EventCount stays aligned with the traces the graph is built from.
            EventCount = CountEvents(loaded.Traces),
            CaseCount = loaded.Traces.Count,
            Complete = !truncated,
            TruncatedAt = truncated ? maxEvents : null,
            Engine = _ocel.EngineName ?? "unknown",
            ComputedAtUtc = UtcNow,
            DurationMs = stopwatch.ElapsedMilliseconds
        };
        var result = new WindowGraphResult(graph, scope);
        // Only non-empty results are cached, so a window that later gains data is recomputed on
        // the next call instead of serving an empty graph for two minutes.
        if (loaded.Traces.Count > 0)
        {
            _cache.Set(cacheKey, result, CacheTtl);
        }

        return result;
    }

    public async Task<AnalysisTraceResult> BuildAnalysisTracesAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        Mining.Models.PeriodScopeMode mode,
        Models.Ocel.EventAttributeFilterChain attributes,
        Models.Graph.GraphAnalysisSelection selection,
        IReadOnlySet<string>? incompleteCases,
        CancellationToken cancellationToken)
    {
        // Fixed ceiling for analysis loads. Complete is true only while the loaded count stays
        // below it, which is the same threshold rule as in BuildEnrichedAsync.
        const int maxEvents = 5_000_000;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Selection lists become sets, and an empty list becomes null, meaning no filter.
        // Attributes are always loaded here, so the returned traces carry them even when the chain
        // has no event filters.
        var loaded = await LoadFilteredTracesAsync(
            businessProcessId, fromUtc, toUtc, objectType, maxEvents, cancellationToken,
            excludeCaseIds: incompleteCases,
            includeActivities: ToSet(selection.IncludeActivities),
            excludeActivities: ToSet(selection.ExcludeActivities),
            mode: mode,
            attributeChain: attributes,
            includeVariants: ToSet(selection.IncludeVariants),
            excludeVariants: ToSet(selection.ExcludeVariants),
            includeCases: ToSet(selection.IncludeCases),
            excludeCases: ToSet(selection.ExcludeCases),
            includeAttributes: true);

        var complete = loaded.LoadedEventCount < maxEvents;
        var scope = new GraphScope
        {
            ObjectType = objectType,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Mode = mode,
            LoadedEventCount = loaded.LoadedEventCount,
            LoadedCaseCount = loaded.LoadedCaseCount,
            EventCount = CountEvents(loaded.Traces),
            CaseCount = loaded.Traces.Count,
            Complete = complete,
            TruncatedAt = complete ? null : maxEvents,
            Engine = _ocel.EngineName ?? UnknownEngine,
            ComputedAtUtc = UtcNow,
            DurationMs = stopwatch.ElapsedMilliseconds
        };

        return new AnalysisTraceResult(loaded.Traces, scope);
    }

    /// <summary>
    /// Ordinal comparison makes activity, variant and case matching case-sensitive and
    /// culture-independent.
    /// </summary>
    private static IReadOnlySet<string>? ToSet(IReadOnlyList<string> values) =>
        values.Count == 0 ? null : values.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Runs the same load and filter path as BuildEnrichedAsync but skips the cache, the graph and
    /// the scope, and returns only the surviving traces.
    /// </summary>
    public async Task<IReadOnlyList<EventTrace>> BuildFilteredTracesAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        int maxEvents,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? excludeCaseIds = null,
        IReadOnlySet<string>? includeActivities = null,
        IReadOnlySet<string>? excludeActivities = null,
        Mining.Models.PeriodScopeMode mode = Mining.Models.PeriodScopeMode.ActivityAnchored,
        Models.Ocel.EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null)
    {
        var loaded = await LoadFilteredTracesAsync(
            businessProcessId, fromUtc, toUtc, objectType, maxEvents, cancellationToken,
            excludeCaseIds, includeActivities, excludeActivities, mode, attributeChain,
            includeVariants, excludeVariants, includeCases, excludeCases);
        return loaded.Traces;
    }

    private async Task<FilteredTraces> LoadFilteredTracesAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        int maxEvents,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? excludeCaseIds,
        IReadOnlySet<string>? includeActivities,
        IReadOnlySet<string>? excludeActivities,
        Mining.Models.PeriodScopeMode mode,
        Models.Ocel.EventAttributeFilterChain? attributeChain,
        IReadOnlySet<string>? includeVariants,
        IReadOnlySet<string>? excludeVariants,
        IReadOnlySet<string>? includeCases,
        IReadOnlySet<string>? excludeCases,
        bool includeAttributes = false)
    {
        // Attributes are fetched when the caller asks for them or when the chain has event
        // filters, because the event-attribute step further down needs them on each event.
        var traces = await WindowTraceBuilder.BuildAsync(
            _ocel, businessProcessId, fromUtc, toUtc, objectType, maxEvents, mode, cancellationToken,
            includeAttributes || (attributeChain is not null && attributeChain.HasEventFilters));

        // Captured before any filter so the scope can show how much the store returned as well as
        // what the graph was built from.
        var loadedEventCount = CountEvents(traces);
        var loadedCaseCount = traces.Count;
        if (excludeCaseIds is { Count: > 0 })
        {
            traces = traces.Where(trace => !excludeCaseIds.Contains(trace.CaseId)).ToList();
        }

        // The filters run in this order: excluded case ids, attribute cohort restriction, activity
        // include/exclude, variant include/exclude, explicit case include/exclude, and finally
        // event-attribute filtering. The cohort step receives maxEvents and the store, so it can
        // query the store again for the same process and object type.
        traces = await AttributeCohortFilter.RestrictAsync(
            _ocel, businessProcessId, objectType, maxEvents, traces, attributeChain, cancellationToken);
        traces = ActivityTraceFilter.Apply(traces, includeActivities, excludeActivities);
        traces = VariantTraceFilter.Apply(traces, includeVariants, excludeVariants);
        traces = CaseTraceFilter.Apply(traces, includeCases, excludeCases);
        // Runs last, after whole-trace selection, and only when the chain actually has event
        // filters. The chain's combinator decides how several filters combine.
        if (attributeChain is { HasEventFilters: true })
        {
            traces = EventAttributeTraceFilter.Apply(traces, attributeChain.EventFilters, attributeChain.Combinator);
        }

        return new FilteredTraces(traces, loadedEventCount, loadedCaseCount);
    }

    /// <summary>
    /// Carries the filtered traces together with the pre-filter event and case counts, so callers
    /// can tell loaded totals from surviving totals.
    /// </summary>
    private sealed record FilteredTraces(IReadOnlyList<EventTrace> Traces, long LoadedEventCount, int LoadedCaseCount);

    public Task<WindowGraphResult> BuildEnrichedFromTracesAsync(
        Guid businessProcessId,
        string scenarioId,
        IReadOnlyList<EventTrace> projectedTraces,
        CancellationToken cancellationToken)
    {
        // The key holds only the scenario id. A repeated call with the same id within the
        // two-minute TTL returns the stored result, whatever business process or traces are
        // passed.
        var cacheKey = $"dfg-scenario:{scenarioId}";
        if (_cache.TryGetValue(cacheKey, out WindowGraphResult? cached) && cached is not null)
        {
            return Task.FromResult(cached);
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var graph = EnrichFromTraces(businessProcessId, projectedTraces);
        var eventCount = CountEvents(projectedTraces);
        // Projected traces have no store window, so FromUtc and ToUtc keep their defaults. Loaded
        // and surviving counts are equal, Complete is always true, and the engine is reported as
        // "scenario".
        var scope = new GraphScope
        {
            ObjectType = "Case",
            Mode = Mining.Models.PeriodScopeMode.ActivityAnchored,
            LoadedEventCount = eventCount,
            LoadedCaseCount = projectedTraces.Count,
            EventCount = eventCount,
            CaseCount = projectedTraces.Count,
            Complete = true,
            Engine = "scenario",
            ComputedAtUtc = UtcNow,
            DurationMs = stopwatch.ElapsedMilliseconds
        };
        var result = new WindowGraphResult(graph, scope);
        // Caching depends on node count here, whereas the window path checks trace count.
        if (graph.Nodes.Count > 0)
        {
            _cache.Set(cacheKey, result, CacheTtl);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Sums into a long because totals near the 5,000,000 analysis ceiling, or across many large
    /// traces, can exceed the int range.
    /// </summary>
    private static long CountEvents(IReadOnlyList<Mining.Models.EventTrace> traces)
    {
        long count = 0;
        foreach (var trace in traces)
        {
            count += trace.Events.Count;
        }

        return count;
    }

    private const string UnknownEngine = "unknown";
    private readonly IOcelEventStore _ocel;
    private readonly IDfgEnrichmentService _enrichment;
    private readonly IMemoryCache _cache;
    private readonly IDateTimeProvider? _clock;
    /// <summary>
    /// Entries expire two minutes after being stored, shared by window and scenario results.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Both graph-building paths share this call, so window and scenario graphs are enriched the
    /// same way.
    /// </summary>
    private DirectlyFollowsGraph EnrichFromTraces(Guid businessProcessId, IReadOnlyList<Mining.Models.EventTrace> traces) =>
        TraceDfgEnricher.Enrich(_enrichment, businessProcessId, traces);
}

/// <summary>
/// Returned by BuildAnalysisTracesAsync. It holds the filtered traces, loaded with attributes, and
/// their scope instead of a graph.
/// </summary>
public sealed record AnalysisTraceResult(
    IReadOnlyList<EventTrace> Traces,
    GraphScope Scope);
