using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>
/// Priradenie krokov vykonávateľov k roliam.
/// </summary>
public interface IRoleAttributionService
{
    /// <summary>
    /// Resolves roles for a whole batch of performer steps in one call.
    /// </summary>
    Task<IReadOnlyList<RoleAttribution>> ResolveAsync(IReadOnlyList<PerformerStep> steps, CancellationToken cancellationToken);
}
