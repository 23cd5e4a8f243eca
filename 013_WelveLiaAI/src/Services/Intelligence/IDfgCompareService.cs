/*
 * Compares directly-follows graphs of one business process between a baseline UTC window and a
 * candidate UTC window.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public interface IDfgCompareService
{
    /// <summary>
    /// The same objectType, event cap and filters apply to both windows. Every filter after the
    /// cancellation token defaults to null, and mode defaults to the enum's default value.
    /// </summary>
    Task<DfgCompareResult> CompareAsync(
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
        PeriodScopeMode mode = default,
        EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null);
}
