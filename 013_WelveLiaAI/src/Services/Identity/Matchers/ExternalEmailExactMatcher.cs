/*
 * Tries to match an external resource to exactly one employee by email address. It uses the
 * event's email when that looks like an address, and otherwise the raw resource value. The chosen
 * address is looked up under the Email property through the property reader, and only a single hit
 * yields a candidate. That candidate carries the confidence from the resolution options and the
 * hashed address as evidence. TierOrder 11 places this tier after the external-id tier (10) and
 * before the name tier (12).
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Models.Ocel;
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Logging;
using WelveLia.Domain.Identity.Configuration;

namespace WelveLia.AI.Services.Identity.Matchers;

/// <summary>
/// Tier 2 (EmailExact): email события или сырое значение ресурса — это адрес; по
/// адресу из HR-данных находится ровно один сотрудник.
/// </summary>
public sealed class ExternalEmailExactMatcher : IExternalIdentityMatcher
{
    private readonly IEmployeePropertyReader _propertyReader;
    private readonly IOptions<IdentityResolutionOptions> _options;
    private readonly ILogger<ExternalEmailExactMatcher> _logger;

    /// <summary>
    /// Создаёт матчер по email.
    /// </summary>
    /// <param name="propertyReader">Чтение инвертированного индекса property.</param>
    /// <param name="options">Опции резолвинга.</param>
    /// <param name="logger">Логгер.</param>
    public ExternalEmailExactMatcher(
        IEmployeePropertyReader propertyReader,
        IOptions<IdentityResolutionOptions> options,
        ILogger<ExternalEmailExactMatcher> logger)
    {
        _propertyReader = propertyReader;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public int TierOrder => 11;

    /// <inheritdoc />
    public string TierName => "T2:ExternalEmailExact";

    /// <inheritdoc />
    public async Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(
        string sourceSystem,
        string rawResource,
        string? email,
        string? displayName,
        CancellationToken cancellationToken)
    {
        // The email argument takes priority and the raw resource is only a fallback; neither is
        // used unless it passes LooksLikeEmail.
        string? resolvedEmail = ResolveEmail(email, rawResource);
        if (resolvedEmail is null)
        {
            return [];
        }

        IReadOnlyList<string> rowIds =
            await _propertyReader.FindEmployeesByPropertyAsync("Email", resolvedEmail, cancellationToken);

        // Zero hits and several hits are both skipped, so an address shared by two employees never
        // picks one of them; the log carries the hash, not the address.
        if (rowIds.Count != 1)
        {
            _logger.LogDebug(
                "{TierName}: {SourceSystem}/{EmailHash} → {Count} кандидатов, пропуск",
                TierName,
                sourceSystem,
                IdentityEvidenceHasher.Hash(resolvedEmail),
                rowIds.Count);
            return [];
        }

        return [new MatchCandidate(
            rowIds[0],
            IdentityMatchMethod.EmailExact,
            (float)_options.Value.EmailConfidence,
            IdentityEvidenceHasher.Hash(resolvedEmail))];
    }

    private static string? ResolveEmail(string? email, string rawResource)
    {
        if (LooksLikeEmail(email))
        {
            return email;
        }

        // Без колонки email адресом может быть само сырое значение ресурса — только валидный адрес.
        return LooksLikeEmail(rawResource) ? rawResource : null;
    }

    private static bool LooksLikeEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string candidate = value.Trim();
        int atIndex = candidate.IndexOf('@');
        return atIndex > 0 && atIndex < candidate.Length - 1 && !candidate.Contains(' ');
    }
}
