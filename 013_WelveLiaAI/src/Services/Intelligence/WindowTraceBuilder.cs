/*
 * Fetches a business process's event traces for a time window from the event store, with a shorter
 * overload that fills in defaults.
 */
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Loads event traces of a business process for a time window.</summary>
public static class WindowTraceBuilder
{
    /// <summary>
    /// Uses PeriodScopeMode.Created scoping and requests attributes.
    /// </summary>
    public static Task<IReadOnlyList<EventTrace>> BuildAsync(
        IOcelEventStore ocelStore,
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        int maxEvents,
        CancellationToken cancellationToken) =>
        BuildAsync(ocelStore, businessProcessId, fromUtc, toUtc, objectType, maxEvents,
            PeriodScopeMode.Created, cancellationToken, includeAttributes: true);

    /// <summary>
    /// Forwards every argument to GetLensTracesAsync, reordered to that method's parameter order.
    /// </summary>
    public static Task<IReadOnlyList<EventTrace>> BuildAsync(
        IOcelEventStore ocelStore,
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string objectType,
        int maxEvents,
        PeriodScopeMode mode,
        CancellationToken cancellationToken,
        bool includeAttributes = true) =>
        ocelStore.GetLensTracesAsync(businessProcessId, objectType, fromUtc, toUtc, mode, maxEvents, includeAttributes, cancellationToken);
}
