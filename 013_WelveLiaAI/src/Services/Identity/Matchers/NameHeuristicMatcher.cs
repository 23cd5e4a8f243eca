using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Models.Ocel;
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Logging;
using WelveLia.Domain.Identity.Configuration;

namespace WelveLia.AI.Services.Identity.Matchers;

/// <summary>
/// Tier 3 (NameHeuristic): display-name (только как эвристика, никогда exact) или
/// сырое значение ресурса — это имя; по нормализованному имени из HR-данных находится
/// ровно один сотрудник. Неоднозначность и отсутствие — 0 кандидатов, никогда угадывание.
/// </summary>
public sealed partial class NameHeuristicMatcher : IExternalIdentityMatcher
{
    private readonly IEmployeePropertyReader _propertyReader;
    private readonly IOptions<IdentityResolutionOptions> _options;
    private readonly ILogger<NameHeuristicMatcher> _logger;

    /// <summary>
    /// Создаёт матчер по имени.
    /// </summary>
    /// <param name="propertyReader">Чтение инвертированного индекса property.</param>
    /// <param name="options">Опции резолвинга.</param>
    /// <param name="logger">Логгер.</param>
    public NameHeuristicMatcher(
        IEmployeePropertyReader propertyReader,
        IOptions<IdentityResolutionOptions> options,
        ILogger<NameHeuristicMatcher> logger)
    {
        _propertyReader = propertyReader;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public int TierOrder => 12;

    /// <inheritdoc />
    public string TierName => "T3:NameHeuristic";

    /// <inheritdoc />
    public async Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(
        string sourceSystem,
        string rawResource,
        string? email,
        string? displayName,
        CancellationToken cancellationToken)
    {
        // Display name takes precedence. The raw resource is tried only when the display name is
        // null or blank.
        string? name = NormalizeName(displayName) ?? NormalizeName(rawResource);
        if (name is null)
        {
            return [];
        }

        // The lookup uses the normalized name. Normalization does not change case, so "Ivan
        // Petrov" and "ivan petrov" reach the reader as different values.
        IReadOnlyList<string> rowIds =
            await _propertyReader.FindEmployeesByPropertyAsync("FullName", name, cancellationToken);

        if (rowIds.Count != 1)
        {
            // 0 — имени нет в HR-данных; ≥2 — неоднозначность; ресурс остаётся Unmapped.
            _logger.LogDebug(
                "{TierName}: {SourceSystem}/{NameHash} → {Count} кандидатов, пропуск",
                TierName,
                sourceSystem,
                IdentityEvidenceHasher.Hash(name),
                rowIds.Count);
            return [];
        }

        // Confidence comes from NameHeuristicConfidence in options. It is produced only when
        // exactly one employee has this name.
        return [new MatchCandidate(
            rowIds[0],
            IdentityMatchMethod.NameFuzzy,
            (float)_options.Value.NameHeuristicConfidence,
            IdentityEvidenceHasher.Hash(name))];
    }

    /// <summary>
    /// Trims the value and collapses every whitespace run, including tabs and newlines, to one
    /// space. For example, "  Ivan\t\tPetrov " becomes "Ivan Petrov". Null or blank input returns
    /// null.
    /// </summary>
    private static string? NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return WhitespaceRegex().Replace(value.Trim(), " ");
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
