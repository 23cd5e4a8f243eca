namespace WelveLia.AI.Models.Maps;

/// <summary>
/// Required-member Query DTO for ISearchGpeMapsTool. Text is required;
/// the other members carry defaults.
/// </summary>
public sealed record MapSearchQuery
{
    /// <summary>Search text, case-insensitively substring-matched against map
    /// titles, notation strings, and reachable node labels.</summary>
    public required string Text { get; init; }

    /// <summary>Maximum hits to return, sorted descending by score.</summary>
    public int MaxResults { get; init; } = 8;

    /// <summary> When true, also search reachable nodes per map and surface
    /// the matched labels in <see cref="MapSearchHit.MatchedNodeLabels"/>.
    /// Disable for cheap title-only queries on tenants with large graph
    /// footprints.</summary>
    public bool IncludeNodeMatches { get; init; } = true;
}
