/*
 * Builds one event trace per object of the given type for a business process and time window. In
 * Interaction mode it reads events by time window and then the links to objects of that type in
 * the same window. In the other modes it reads case bounds, keeps the case ids whose time span
 * fits the mode through PeriodScopeSelector, and then loads events and links for those ids only.
 * Both paths go into OcDfgBuilder.BuildObjectTraces.
 */
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Ocpm;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public static class LensTraceComposer
{
    public static async Task<IReadOnlyList<EventTrace>> ComposeAsync(
        IOcelEventStore ocelStore,
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        int maxEvents,
        PeriodScopeMode mode,
        bool includeAttributes,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<WelveLia.AI.Models.Ocel.OcelEvent> events;
        IReadOnlyList<WelveLia.AI.Models.Ocel.OcelEventObject> eventObjects;

        if (mode == PeriodScopeMode.Interaction)
        {
            events = await ocelStore.GetEventsAsync(businessProcessId, fromUtc, toUtc, maxEvents, cancellationToken);
            // With no events there is nothing to build traces from, so the link query is skipped.
            if (events.Count == 0)
            {
                return Array.Empty<EventTrace>();
            }

            eventObjects = await ocelStore.GetLensEventObjectsByWindowAsync(
                businessProcessId,
                objectType,
                fromUtc,
                toUtc,
                maxEvents,
                cancellationToken);
        }
        else
        {
            var bounds = await ocelStore.GetCaseBoundsAsync(
                businessProcessId,
                objectType,
                fromUtc,
                toUtc,
                maxEvents,
                cancellationToken);
            var caseIds = PeriodScopeSelector.Select(bounds, fromUtc, toUtc, mode);
            // No case fits the window under this mode, so no events are read.
            if (caseIds.Count == 0)
            {
                return Array.Empty<EventTrace>();
            }

            events = await ocelStore.GetEventsByCaseIdsAsync(
                businessProcessId,
                objectType,
                caseIds,
                maxEvents,
                cancellationToken);
            if (events.Count == 0)
            {
                return Array.Empty<EventTrace>();
            }

            // Unlike the event query, this call is given no maxEvents limit.
            eventObjects = await ocelStore.GetLensEventObjectsByCaseIdsAsync(
                businessProcessId,
                objectType,
                caseIds,
                cancellationToken);
        }

        var traces = OcDfgBuilder.BuildObjectTraces(events, eventObjects, objectType);
        return traces
            .Select(trace =>
            {
                // When attributes are not wanted, each event is copied by the with-expression with
                // Attributes set to null, so the source events keep their attributes.
                var activities = includeAttributes
                    ? trace.Events
                    : trace.Events
                        .Select(activityEvent => activityEvent with { Attributes = null })
                        .ToList();

                return new EventTrace(
                    CaseId: trace.ObjectId,
                    Events: activities);
            })
            .ToList();
    }
}
