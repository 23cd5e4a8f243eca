/*
 * Upserts FindingNarration items for one process map and discovery context, tagged with a process
 * name and a source. Callers may supply an optional two-string-to-string canonicalKeyFor delegate,
 * and surface defaults to "Process".
 */
using WelveLia.AI.Models.Discovery;

namespace WelveLia.AI.Services.Discovery;

public interface IFindingLifecycleService
{
    Task<FindingUpsertResult> UpsertAsync(
        Guid processMapId,
        Guid discoveryContextId,
        string processName,
        string source,
        IReadOnlyList<FindingNarration> narrations,
        CancellationToken cancellationToken,
        Func<string, string, string>? canonicalKeyFor = null,
        string surface = "Process");
}
