namespace WelveLia.Domain.Identity.Configuration;

/// <summary>
/// Configures identity resolution behavior.
/// </summary>
public sealed class IdentityResolutionOptions
{
    /// <summary>Configuration section name.</summary>
    public const string SectionName = "IdentityResolution";

    /// <summary>
    /// Minimum unambiguous structural confidence enough for automated
    /// authorization identity linking without user confirmation.
    /// </summary>
    public double AutoConfirmThreshold { get; set; } = 1.0;

    /// <summary>AD objectId match confidence.</summary>
    public double AdObjectIdConfidence { get; set; } = 1.0;

    /// <summary>Email match confidence.</summary>
    public double EmailConfidence { get; set; } = 0.95;

    /// <summary>Name heuristic match confidence.</summary>
    public double NameHeuristicConfidence { get; set; } = 0.7;

    /// <summary>
    /// Minimum confidence for "Did you mean?" suggested matches.
    /// Below this → return unresolved, no candidates.
    /// </summary>
    public double SuggestionMinThreshold { get; set; } = 0.7;
}
