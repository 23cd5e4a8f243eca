/*
 * Builds a directly-follows graph from the traces and passes it, together with the traces, to the
 * enrichment service through a discovery context tied to the business process. An empty trace list
 * returns an empty graph at once, without calling the enrichment service.
 */
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using DiscoveryContext = WelveLia.AI.Services.Discovery.DiscoveryContext;

namespace WelveLia.AI.Services.Intelligence;

internal static class TraceDfgEnricher
{
    public static DirectlyFollowsGraph Enrich(
        IDfgEnrichmentService enrichment,
        Guid businessProcessId,
        IReadOnlyList<EventTrace> traces)
    {
        if (traces.Count == 0)
        {
            return new DirectlyFollowsGraph(Array.Empty<DfgNode>(), Array.Empty<DfgEdge>());
        }

        var dfg = new DfgBuilder().Build(traces);
        var context = new DiscoveryContext { BusinessProcessId = businessProcessId };
        context.Set("mining.dfg", dfg);
        context.Set("mining.traces", traces);
        return enrichment.Enrich(context);
    }
}
