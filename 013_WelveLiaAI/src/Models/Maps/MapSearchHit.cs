namespace WelveLia.AI.Models.Maps;

/// <summary>
/// Individual search result — the map identity, the match score, and the
/// labels of any nodes within it that matched the query.
/// </summary>
public sealed record MapSearchHit
{
    public required Guid MapId { get; init; }
    public required string Title { get; init; }

    /// <summary>Notation string if available; empty for maps still in Draft.</summary>
    public string? Notation { get; init; }

    /// <summary>
    /// Hits are sorted descending by this value, and the list is capped at MaxResults.
    /// </summary>
    public required double Score { get; init; }

    /// <summary>What kind of match bumped this hit to its reported score:
    /// the map's own title, its notation, or one or more node labels.
    /// If multiple match locations hit, <see cref="MapSearchMatchKind.Mixed"/>
    /// is used.</summary>
    public required MapSearchMatchKind MatchKind { get; init; }

    /// <summary>Labels of nodes that contained the search text, if any.
    /// Empty when <see cref="MapSearchQuery.IncludeNodeMatches"/> is false
    /// or the map had no matching nodes.</summary>
    public IReadOnlyList<string> MatchedNodeLabels { get; init; } = [];
}

/// <summary>
/// This is a plain enum, not flags. Each hit reports one kind, and any combination of match
/// locations collapses to Mixed, so it does not say which locations matched.
/// </summary>
public enum MapSearchMatchKind
{
    Title,
    Notation,
    NodeLabel,
    /// <summary>More than one of Title / Notation / NodeLabel hit this map.</summary>
    Mixed,
}
