/*
 * Replay over a context: start or collect a UTC window capped by maxTokens, fetch one case's
 * detail, and search cases with limit and offset paging.
 */
using System.Security.Claims;

namespace WelveLia.AI.Services.Intelligence;

public interface IDfgReplayService
{
    Task<ReplayStartResult> StartAsync(
        Guid contextId, DateTime fromUtc, DateTime toUtc, int maxTokens, ClaimsPrincipal user, CancellationToken ct);

    /// <summary>
    /// Takes the same window and token cap as StartAsync, plus a ReplayFilterScope.
    /// </summary>
    Task<ReplayCollectResult> CollectAsync(
        Guid contextId, DateTime fromUtc, DateTime toUtc, int maxTokens, ReplayFilterScope filters,
        ClaimsPrincipal user, CancellationToken ct);

    Task<CaseDetailResult> GetCaseDetailAsync(Guid contextId, string caseId, ClaimsPrincipal user, CancellationToken ct);

    Task<CaseSearchResult> SearchCasesAsync(
        Guid contextId, string query, int limit, int offset, ClaimsPrincipal user, CancellationToken ct);
}
