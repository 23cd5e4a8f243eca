using System.Collections.Generic;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Structured graph intent extracted from a user's natural-language prompt.
///
/// Each field is nullable — "leave untouched" is the default.
/// </summary>
public sealed record GraphIntent
{
    // Color
    public string? ColorBy { get; init; }
    /// <summary>
    /// HasChanges checks only for null, so an empty string here still counts as a change.
    /// </summary>
    public string? DurationStat { get; init; }
    public string? SlaStat { get; init; }
    public string? EdgeTimeStat { get; init; }

    // Layout
    public string? Layout { get; init; }

    // Slider / toggles
    public double? NodeCoverage { get; init; }
    /// <summary>
    /// Zero coverage is a set value, not "leave untouched"; only null leaves the slider alone.
    /// </summary>
    public double? EdgeCoverage { get; init; }
    /// <summary>
    /// false is an explicit request and counts as a change; only null leaves the toggle as it is.
    /// </summary>
    public bool? ShowHotOnly { get; init; }
    public bool? ShowLabels { get; init; }

    // Backfilter
    public string? Perspective { get; init; }
    public GraphTimeWindow? TimeWindow { get; init; }
    public string? PeriodScope { get; init; }
    /// <summary>
    /// A non-null filter intent whose Filters list is empty does not count in HasChanges.
    /// </summary>
    public GraphAttributeFilterIntent? AttributeFilters { get; init; }
    public string? CaseId { get; init; }

    // Commentary — not applied to state; both default to empty.
    public string Narration { get; init; } = "";
    public string Rationale { get; init; } = "";

    /// <summary>True if any field besides Narration / Rationale is set, or the attribute
    /// filters hold at least one predicate.</summary>
    public bool HasChanges =>
        ColorBy is not null
        || DurationStat is not null
        || SlaStat is not null
        || EdgeTimeStat is not null
        || Layout is not null
        || NodeCoverage is not null
        || EdgeCoverage is not null
        || ShowHotOnly is not null
        || ShowLabels is not null
        || Perspective is not null
        || TimeWindow is not null
        || PeriodScope is not null
        || AttributeFilters?.Filters is { Count: > 0 }
        || CaseId is not null;
}

/// <summary>
/// Time range with both endpoints given as strings.
/// </summary>
public sealed record GraphTimeWindow(string From, string To);

/// <summary>
/// Combinator + ordered list of attribute filter predicates.
/// </summary>
public sealed record GraphAttributeFilterIntent(
    IReadOnlyList<GraphAttributeFilterPredicate> Filters,
    string Combinator);
