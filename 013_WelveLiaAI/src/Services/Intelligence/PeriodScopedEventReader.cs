/*
 * Reads the events for a business process and time window. Interaction mode takes events directly
 * by time window. The other modes first fetch case bounds, keep the cases that PeriodScopeSelector
 * accepts for the mode, and then load only those cases' events. This is the same selection
 * LensTraceComposer performs, but without building traces.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public static class PeriodScopedEventReader
{
    public static async Task<IReadOnlyList<OcelEvent>> ReadAsync(
        IOcelEventStore ocelStore,
        Guid businessProcessId,
        string caseObjectType,
        DateTime fromUtc,
        DateTime toUtc,
        int maxEvents,
        PeriodScopeMode mode,
        CancellationToken cancellationToken)
    {
        if (mode == PeriodScopeMode.Interaction)
        {
            return await ocelStore.GetEventsAsync(businessProcessId, fromUtc, toUtc, maxEvents, cancellationToken);
        }

        var bounds = await ocelStore.GetCaseBoundsAsync(
            businessProcessId, caseObjectType, fromUtc, toUtc, maxEvents, cancellationToken);
        var caseIds = PeriodScopeSelector.Select(bounds, fromUtc, toUtc, mode);
        // When no case qualifies, the case-id query is skipped.
        if (caseIds.Count == 0)
        {
            return Array.Empty<OcelEvent>();
        }

        return await ocelStore.GetEventsByCaseIdsAsync(
            businessProcessId, caseObjectType, caseIds, maxEvents, cancellationToken);
    }
}
