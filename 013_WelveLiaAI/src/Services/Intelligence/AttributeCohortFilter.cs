/*
 * Cuts traces down to the cases that the OCEL store reports as matching a filter chain's case
 * filters.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Case cohort filtering before mining windows for slice-and-dice.</summary>
internal static class AttributeCohortFilter
{
    public static async Task<IReadOnlyList<EventTrace>> RestrictAsync(
        WelveLia.AI.Services.Graph.IOcelEventStore ocelStore,
        Guid businessProcessId,
        string? objectType,
        int maxEvents,
        IReadOnlyList<EventTrace> traces,
        WelveLia.AI.Models.Ocel.EventAttributeFilterChain? chain,
        CancellationToken cancellationToken)
    {
        // With no chain, no case filters or no traces, the input is returned unchanged and the
        // store is not queried.
        if (chain is null || !chain.HasCaseFilters || traces.Count == 0)
        {
            return traces;
        }

        var cohort = await ocelStore.GetCaseIdsMatchingAsync(
            businessProcessId,
            objectType,
            chain,
            maxEvents,
            cancellationToken);
        // Case ids must match exactly under ordinal comparison, and an empty cohort drops every
        // trace.
        var cohortSet = cohort.ToHashSet(StringComparer.Ordinal);
        return traces.Where(trace => cohortSet.Contains(trace.CaseId)).ToList();
    }
}
