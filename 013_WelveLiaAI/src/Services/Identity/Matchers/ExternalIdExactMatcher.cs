/*
 * Matches a resource that is already registered as an external identifier of an employee by asking
 * the identity service to resolve the source system and raw resource pair to an employee row id. A
 * hit becomes a single ExternalIdExact candidate with confidence 1.0 and the hashed raw resource
 * as evidence. TierOrder 10 makes it the first of the shown tiers.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocel;
using WelveLia.Application.Identity.Logging;

namespace WelveLia.AI.Services.Identity.Matchers;

/// <summary>
/// Tier 1 (ExternalIdExact): эвиденция уже существует как внешний идентификатор существующего
/// Employee.
/// </summary>
public sealed class ExternalIdExactMatcher : IExternalIdentityMatcher
{
    private readonly IEmployeeIdentityService _identityService;
    private readonly ILogger<ExternalIdExactMatcher> _logger;

    /// <summary>
    /// Создаёт матчер внешних id.
    /// </summary>
    /// <param name="identityService">Резолвер внешних id.</param>
    /// <param name="logger">Логгер.</param>
    public ExternalIdExactMatcher(IEmployeeIdentityService identityService, ILogger<ExternalIdExactMatcher> logger)
    {
        _identityService = identityService;
        _logger = logger;
    }

    /// <inheritdoc />
    public int TierOrder => 10;

    /// <inheritdoc />
    public string TierName => "T1:ExternalIdExact";

    /// <inheritdoc />
    public async Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(
        string sourceSystem,
        string rawResource,
        string? email,
        string? displayName,
        CancellationToken cancellationToken)
    {
        // Both parts of the key are required; if either is blank, no candidate is returned and the
        // service is not called.
        if (string.IsNullOrWhiteSpace(sourceSystem) || string.IsNullOrWhiteSpace(rawResource))
        {
            return [];
        }

        string? employeeRowId = await _identityService.ResolveEmployeeRowIdAsync(
            sourceSystem, rawResource, cancellationToken);
        if (employeeRowId is null)
        {
            return [];
        }

        _logger.LogDebug(
            "{TierName}: {SourceSystem}/{ResourceHash} → существующий Employee",
            TierName,
            sourceSystem,
            IdentityEvidenceHasher.Hash(rawResource));
        // Confidence is fixed at 1.0 rather than read from options, because the resource is
        // already bound to this employee.
        return [new MatchCandidate(
            employeeRowId,
            IdentityMatchMethod.ExternalIdExact,
            1.0f,
            IdentityEvidenceHasher.Hash(rawResource))];
    }
}
