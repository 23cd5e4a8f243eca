/*
 * Maps raw resource names from one source system and context to employee row ids. For each
 * non-blank resource the matchers are tried in ascending TierOrder, and the first one returning
 * exactly one candidate wins. An exact external-id match is accepted directly. Any other winner
 * becomes a stored binding only when its confidence reaches the configured minimum, and otherwise
 * it is kept as a suggestion on the unmapped-resource record. Resources with no winner are
 * recorded as unmapped without a suggestion, and accepted ones are marked resolved there.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Identity.Matchers;
using WelveLia.Application.Identity.Logging;
using WelveLia.Domain.Identity.Configuration;

namespace WelveLia.AI.Services.Identity;

/// <summary>
/// Email and DisplayName are optional hints passed to every matcher and saved with
/// threshold-accepted bindings. Occurrences is only written to unmapped-resource records.
/// </summary>
public sealed record RawResourceOccurrence(string RawResource, long Occurrences, string? Email = null, string? DisplayName = null);

public sealed class ResourceIdentityResolver : IResourceIdentityResolver
{
    private readonly IEmployeeIdentityService _identityService;
    private readonly IUnmappedResourceService _unmappedResourceService;
    private readonly IOptions<IdentityResolutionOptions> _options;
    private readonly ILogger<ResourceIdentityResolver> _logger;
    private readonly IReadOnlyList<IExternalIdentityMatcher> _orderedMatchers;

    public ResourceIdentityResolver(
        IEnumerable<IExternalIdentityMatcher> matchers,
        IEmployeeIdentityService identityService,
        IUnmappedResourceService unmappedResourceService,
        IOptions<IdentityResolutionOptions> options,
        ILogger<ResourceIdentityResolver> logger)
    {
        _identityService = identityService;
        _unmappedResourceService = unmappedResourceService;
        _options = options;
        _logger = logger;
        // Sorted once at construction; a lower TierOrder is tried earlier for every resource.
        _orderedMatchers = matchers.OrderBy(matcher => matcher.TierOrder).ToList();
    }

    public async Task<IReadOnlyDictionary<string, string>> ResolveBatchAsync(
        string sourceSystem,
        string sourceContextKey,
        IReadOnlyCollection<RawResourceOccurrence> uniqueResources,
        CancellationToken cancellationToken)
    {
        // Uses the default case-sensitive string comparer; only accepted resources are added, and
        // a repeated raw resource overwrites the earlier entry.
        var resolved = new Dictionary<string, string>();
        var minThreshold = (float)_options.Value.SuggestionMinThreshold;
        var resolvedCount = 0;

        foreach (var occurrence in uniqueResources)
        {
            // Blank resources are neither recorded as unmapped nor counted as resolved, but they
            // still count in the total that is logged.
            if (string.IsNullOrWhiteSpace(occurrence.RawResource))
            {
                continue;
            }

            var winner = await FindWinnerAsync(sourceSystem, occurrence, cancellationToken);
            if (winner is null)
            {
                await _unmappedResourceService.UpsertAsync(
                    sourceSystem,
                    sourceContextKey,
                    occurrence.RawResource,
                    occurrence.Occurrences,
                    null,
                    null,
                    null,
                    cancellationToken);
                continue;
            }

            // An exact external-id match skips both the confidence threshold and the
            // identity-service write.
            if (winner.Method == IdentityMatchMethod.ExternalIdExact)
            {
                resolved[occurrence.RawResource] = winner.EmployeeRowId;
                resolvedCount++;
                await _unmappedResourceService.MarkResolvedAsync(sourceSystem, sourceContextKey, occurrence.RawResource, cancellationToken);
                continue;
            }

            // With a threshold of 0.8, a candidate at 0.85 is stored as a binding and returned,
            // while one at 0.6 falls through to the suggestion path below.
            if (winner.Confidence >= minThreshold)
            {
                await _identityService.AddOrUpdateAsync(
                    winner.EmployeeRowId,
                    sourceSystem,
                    occurrence.RawResource,
                    winner.Method,
                    winner.Confidence,
                    proposedByUserId: null,
                    displayName: occurrence.DisplayName,
                    email: occurrence.Email,
                    cancellationToken: cancellationToken);
                resolved[occurrence.RawResource] = winner.EmployeeRowId;
                resolvedCount++;
                await _unmappedResourceService.MarkResolvedAsync(sourceSystem, sourceContextKey, occurrence.RawResource, cancellationToken);
                continue;
            }

            // A below-threshold winner keeps its row id, confidence and method as a suggestion on
            // the unmapped record and is left out of the returned map.
            await _unmappedResourceService.UpsertAsync(
                sourceSystem,
                sourceContextKey,
                occurrence.RawResource,
                occurrence.Occurrences,
                winner.EmployeeRowId,
                winner.Confidence,
                winner.Method,
                cancellationToken);
        }

        _logger.LogInformation(
            "ResourceIdentityResolver: {SourceSystem}/{ContextKey} — {Resolved}/{Total} разрешено",
            sourceSystem, sourceContextKey, resolvedCount, uniqueResources.Count);
        return resolved;
    }

    private async Task<MatchCandidate?> FindWinnerAsync(string sourceSystem, RawResourceOccurrence occurrence, CancellationToken cancellationToken)
    {
        foreach (var matcher in _orderedMatchers)
        {
            var candidates = await matcher.FindCandidatesAsync(sourceSystem, occurrence.RawResource, occurrence.Email, occurrence.DisplayName, cancellationToken);
            // Zero or several candidates both pass to the next tier, so an ambiguous tier never
            // picks between candidates. The debug log carries a hash of the raw resource, not its
            // text.
            if (candidates.Count == 1)
            {
                _logger.LogDebug(
                    "{TierName}: разрешён {ResourceHash} в источнике {SourceSystem}",
                    matcher.TierName, IdentityEvidenceHasher.Hash(occurrence.RawResource), sourceSystem);
                return candidates[0];
            }
        }

        return null;
    }
}
