/*
 * Narration over a discovery context id: prefilled headlines, explanations of single graph
 * elements, and a storytelling stream over a UTC range. Every call carries the requesting user's
 * claims principal.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public interface IDfgNarrationService
{
    Task<IReadOnlyList<NarrationHeadline>> PrefillHeadlinesAsync(
        Guid contextId, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct);

    Task<ExplainElementResult> ExplainElementAsync(
        Guid contextId, string elementType, string elementId,
        System.Security.Claims.ClaimsPrincipal user, CancellationToken ct);

    /// <summary>
    /// Unlike ExplainElementAsync, this takes an explicit graph snapshot along with the context id,
    /// so the caller supplies the graph the element belongs to.
    /// </summary>
    Task<ExplainElementResult> ExplainScopedElementAsync(
        Guid contextId, GraphSnapshot graph, string elementType, string elementId,
        System.Security.Claims.ClaimsPrincipal user, CancellationToken cancellationToken);

    Task<NarrationStartResult> StartStorytellingStreamAsync(
        Guid contextId, DateTime fromUtc, DateTime toUtc, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct);
}
