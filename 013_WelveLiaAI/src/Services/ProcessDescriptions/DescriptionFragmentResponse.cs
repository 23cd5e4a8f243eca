/*
 * Immutable positional record bundling one description fragment's language, label strings, covered
 * fact ids and sections.
 */
namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
/// Value equality compares both lists by reference, not element by element.
/// </summary>
public sealed record DescriptionFragmentResponse(
    string Language,
    string GeneratedLabel,
    string IncompleteWarning,
    string NotSpecifiedLabel,
    IReadOnlyList<string> CoveredFactIds,
    IReadOnlyList<DescriptionSection> Sections);
