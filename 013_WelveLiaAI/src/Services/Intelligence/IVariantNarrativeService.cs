/*
 * Produces variant narratives either from a process's event window or from traces projected
 * elsewhere.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// topVariants is optional in both methods. The window path takes a maxEvents cap and a scope mode,
/// while the trace path takes a caller-given cacheKey.
/// </summary>
public interface IVariantNarrativeService
{
    /// <summary>Narrate a window of OCEL events for a process.</summary>
    Task<VariantNarrativeResult> NarrateWindowAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxEvents,
        CancellationToken cancellationToken,
        PeriodScopeMode mode = default,
        int? topVariants = null);

    /// <summary>Narrate pre-projected traces.</summary>
    Task<VariantNarrativeResult> NarrateFromTracesAsync(
        IReadOnlyList<EventTrace> traces,
        string cacheKey,
        CancellationToken cancellationToken,
        int? topVariants = null);
}
