namespace WelveLia.AI.Models.Maps;

/// <summary>
/// Wrapper output for ISearchGpeMapsTool. Carries the hit list plus the
/// accessible-map count so the LLM can phrase "matched 2 of 17 maps" (or
/// "no matches in 17 maps") without issuing a separate count query.
/// </summary>
public sealed record MapSearchResult
{
    /// <summary>Hits sorted descending by score, capped at
    /// <see cref="MapSearchQuery.MaxResults"/>. Empty when no maps matched
    /// or the caller had no tenant-visible maps.</summary>
    public required IReadOnlyList<MapSearchHit> Hits { get; init; }

    /// <summary>Number of maps the caller had permission to see.
    /// Surfaced for citation framing — "I searched N maps and matched M".</summary>
    public required int AccessibleMapsScanned { get; init; }

    /// <summary>Whether node scanning was cut short. Surfaced so the
    /// LLM can caveat its answer.</summary>
    public bool NodeScanTruncated { get; init; }
}
