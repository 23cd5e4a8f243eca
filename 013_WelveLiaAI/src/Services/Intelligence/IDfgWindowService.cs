/*
 * Builds traces and enriched graphs for a business process. Enriched graphs and filtered traces
 * come from a UTC window with optional filters. Analysis traces come from a window and a
 * selection. BuildEnrichedFromTracesAsync takes traces that are already projected, tied to a
 * scenario id, and needs no window.
 */
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Ocel;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public interface IDfgWindowService
{
    /// <summary>
    /// excludeCaseIds and excludeCases are separate parameters. The other filters match
    /// IDfgCompareService.CompareAsync, and all of them default to null.
    /// </summary>
    Task<WindowGraphResult> BuildEnrichedAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string? objectType,
        int maxEvents,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? excludeCaseIds = null,
        IReadOnlySet<string>? includeActivities = null,
        IReadOnlySet<string>? excludeActivities = null,
        PeriodScopeMode mode = default,
        EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null);

    /// <summary>
    /// Here mode and attributes are required, not defaulted. The method also takes a selection and
    /// a set of incomplete cases, and has no maxEvents cap.
    /// </summary>
    Task<AnalysisTraceResult> BuildAnalysisTracesAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string? objectType,
        PeriodScopeMode mode,
        EventAttributeFilterChain? attributes,
        GraphAnalysisSelection selection,
        IReadOnlySet<string> incompleteCases,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no window, object type or filters, only the scenario id and the traces passed in.
    /// </summary>
    Task<WindowGraphResult> BuildEnrichedFromTracesAsync(
        Guid businessProcessId,
        string scenarioId,
        IReadOnlyList<EventTrace> projectedTraces,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same parameters as BuildEnrichedAsync but returns the trace list instead of a
    /// graph result.
    /// </summary>
    Task<IReadOnlyList<EventTrace>> BuildFilteredTracesAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        string? objectType,
        int maxEvents,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? excludeCaseIds = null,
        IReadOnlySet<string>? includeActivities = null,
        IReadOnlySet<string>? excludeActivities = null,
        PeriodScopeMode mode = default,
        EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null);
}
