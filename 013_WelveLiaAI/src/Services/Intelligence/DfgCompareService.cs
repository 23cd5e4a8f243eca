/*
 * Compares the directly-follows graphs of a baseline and a candidate time window for one business
 * process. Each side loads traces for its window from the OCEL store, passes them through the
 * cohort, activity, variant, case and event-attribute filters in a fixed order, and builds an
 * enriched graph, and the two graphs are then diffed. Results stay cached for two minutes under a
 * key that encodes every input, and the diff is returned with the number of cases found in both
 * windows.
 */
using Microsoft.Extensions.Caching.Memory;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public sealed class DfgCompareService : IDfgCompareService
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);
    private readonly IOcelEventStore _ocelStore;
    private readonly IDfgEnrichmentService _enrichment;
    private readonly IMemoryCache _memoryCache;
    private readonly DfgDiffBuilder _diffBuilder = new();

    public DfgCompareService(
        IOcelEventStore ocelStore,
        IDfgEnrichmentService enrichment,
        IMemoryCache memoryCache)
    {
        _ocelStore = ocelStore;
        _enrichment = enrichment;
        _memoryCache = memoryCache;
    }

    public async Task<DfgCompareResult> CompareAsync(
        Guid businessProcessId,
        DateTime baselineFromUtc,
        DateTime baselineToUtc,
        DateTime candidateFromUtc,
        DateTime candidateToUtc,
        string? objectType,
        int maxEvents,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? includeActivities = null,
        IReadOnlySet<string>? excludeActivities = null,
        PeriodScopeMode mode = PeriodScopeMode.TimestampOnly,
        WelveLia.AI.Models.Ocel.EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null)
    {
        // Fingerprints sort set members, so equal sets passed in any order map to the same cache
        // entry.
        var scopeFingerprint = $"inc{ActivityTraceFilter.Fingerprint(includeActivities)}:exc{ActivityTraceFilter.Fingerprint(excludeActivities)}";
        var attrFingerprint = $"attr{attributeChain?.Fingerprint() ?? string.Empty}";
        var variantFingerprint = $"incv{VariantTraceFilter.Fingerprint(includeVariants)}:excv{VariantTraceFilter.Fingerprint(excludeVariants)}";
        var caseFingerprint = $"incc{CaseTraceFilter.Fingerprint(includeCases)}:excc{CaseTraceFilter.Fingerprint(excludeCases)}";
        // Any input left out of this key would let one call return another call's cached result;
        // the window bounds use the round-trip O format, so different instants give different
        // keys.
        var cacheKey =
            $"dfg-compare:{businessProcessId}:{objectType}:{baselineFromUtc:O}:{baselineToUtc:O}:{candidateFromUtc:O}:{candidateToUtc:O}:{maxEvents}:scope{mode}:{scopeFingerprint}:{attrFingerprint}:{variantFingerprint}:{caseFingerprint}";
        if (_memoryCache.TryGetValue<DfgCompareResult>(cacheKey, out var cached) && cached is not null)
        {
            return cached;
        }

        // Both sides are built one after the other with identical filters, and only the window
        // bounds differ.
        var baselineTraces = await BuildSideTracesAsync(
            businessProcessId,
            baselineFromUtc,
            baselineToUtc,
            objectType,
            maxEvents,
            includeActivities,
            excludeActivities,
            mode,
            attributeChain,
            includeVariants,
            excludeVariants,
            includeCases,
            excludeCases,
            cancellationToken);
        var candidateTraces = await BuildSideTracesAsync(
            businessProcessId,
            candidateFromUtc,
            candidateToUtc,
            objectType,
            maxEvents,
            includeActivities,
            excludeActivities,
            mode,
            attributeChain,
            includeVariants,
            excludeVariants,
            includeCases,
            excludeCases,
            cancellationToken);
        // Boundary cases appear in both windows: baseline cases {c1, c2} and candidate cases {c2,
        // c3} give a boundary count of 1.
        var baselineCaseIds = baselineTraces.Select(trace => trace.CaseId).ToHashSet(StringComparer.Ordinal);
        var boundaryCaseCount = candidateTraces.Count(trace => baselineCaseIds.Contains(trace.CaseId));
        var result = new DfgCompareResult(
            _diffBuilder.Build(
                BuildEnriched(businessProcessId, baselineTraces),
                BuildEnriched(businessProcessId, candidateTraces)),
            baselineTraces.Count,
            candidateTraces.Count,
            boundaryCaseCount);
        // A comparison with no traces on either side is returned but not cached, so a repeat call
        // within two minutes queries the store again.
        if (baselineTraces.Count > 0 || candidateTraces.Count > 0)
        {
            _memoryCache.Set(cacheKey, result, CacheTtl);
        }
        return result;
    }

    /// <summary>
    /// Builds one side's traces in a set order: the window is loaded first, the cohort query
    /// narrows cases, then the activity, variant and case filters drop whole traces, and the
    /// event-attribute filters run last.
    /// </summary>
    private async Task<IReadOnlyList<EventTrace>> BuildSideTracesAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string? objectType,
        int maxEvents,
        IReadOnlySet<string>? includeActivities,
        IReadOnlySet<string>? excludeActivities,
        PeriodScopeMode mode,
        WelveLia.AI.Models.Ocel.EventAttributeFilterChain? attributeChain,
        IReadOnlySet<string>? includeVariants,
        IReadOnlySet<string>? excludeVariants,
        IReadOnlySet<string>? includeCases,
        IReadOnlySet<string>? excludeCases,
        CancellationToken cancellationToken)
    {
        // The last argument tells the window builder whether the chain carries event-level
        // filters, which are applied further down.
        var traces = await WindowTraceBuilder.BuildAsync(
            _ocelStore,
            businessProcessId,
            fromUtc,
            toUtc,
            objectType,
            maxEvents,
            mode,
            cancellationToken,
            attributeChain is { HasEventFilters: true });
        traces = await AttributeCohortFilter.RestrictAsync(
            _ocelStore,
            businessProcessId,
            objectType,
            maxEvents,
            traces,
            attributeChain,
            cancellationToken);
        traces = ActivityTraceFilter.Apply(traces, includeActivities, excludeActivities);
        traces = VariantTraceFilter.Apply(traces, includeVariants, excludeVariants);
        traces = CaseTraceFilter.Apply(traces, includeCases, excludeCases);
        // This step is skipped when there is no chain or the chain has no event filters.
        if (attributeChain is { HasEventFilters: true })
        {
            traces = EventAttributeTraceFilter.Apply(
                traces,
                attributeChain.EventFilters,
                attributeChain.Combinator);
        }

        return traces;
    }

    /// <summary>
    /// Turns one side's traces into an enriched graph: a raw DFG is built and put, together with
    /// the traces, into a discovery context under mining.dfg and mining.traces, and that context is
    /// passed to the enrichment service.
    /// </summary>
    private DirectlyFollowsGraph BuildEnriched(Guid businessProcessId, IReadOnlyList<EventTrace> traces)
    {
        if (traces.Count == 0)
        {
            // An empty side yields an empty graph without calling the builder or the enrichment
            // service, so the diff still has two graphs to compare.
            return new DirectlyFollowsGraph([], []);
        }

        var raw = new DfgBuilder().Build(traces, null);
        var context = new DiscoveryContext { BusinessProcessId = businessProcessId };
        context.Set("mining.dfg", raw);
        context.Set("mining.traces", traces);
        return _enrichment.Enrich(context);
    }
}
