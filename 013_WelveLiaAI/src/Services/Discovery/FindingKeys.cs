using System;
using System.Collections.Generic;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery;

/// <summary>
/// Stable natural keys for discovery findings.
/// </summary>
public static class FindingKeys
{
    /// <summary>Sentinel key for analysis-unavailable PIGs (no real findings detected).</summary>
    public const string AnalysisUnavailable = "system:analysis-unavailable";

    /// <summary>Maximum key length.</summary>
    private const int MaxKeyLength = 200;

    /// <summary>
    /// Builds a natural key from category and a related entity identifier.
    /// Normalises the entity to lowercase and trims whitespace so that
    /// cosmetic differences don't create duplicate findings.
    /// </summary>
    public static string Compute(string category, string? relatedEntity)
    {
        // Null, empty or whitespace-only entities all map to "general", so such findings in one
        // category share a single key.
        var normalized = string.IsNullOrWhiteSpace(relatedEntity)
            ? "general"
            : relatedEntity.Trim().ToLowerInvariant();
        // Inner whitespace is kept here, so "late  payment" and "late payment" give different
        // keys, unlike NormalizeForMatch.
        var key = $"{category.Trim().ToLowerInvariant()}:{normalized}";
        // Keys over 200 characters are cut, so entities sharing their first 200 key characters
        // produce the same key.
        return key.Length <= MaxKeyLength ? key : key[..MaxKeyLength];
    }

    /// <summary>
    /// Builds a reverse index from normalised activity name → canonical DG node name.
    /// Call once per persist pass; every replay finding can then be canonicalised in O(1).
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildNodeIndex(DirectlyFollowsGraph? dfg)
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        if (dfg is null) return index;
        foreach (var node in dfg.Nodes)
        {
            var key = NormalizeForMatch(node.ActivityName);
            // Blank names are skipped. When two nodes normalise alike, TryAdd keeps the first in
            // Nodes order.
            if (key.Length > 0) index.TryAdd(key, node.ActivityName);
        }
        return index;
    }

    /// <summary>
    /// Canonicalizes finding labels that differ only in case and whitespace
    /// to the single observed DG node name. Unmatched labels keep the trimmed
    /// finding text.
    /// </summary>
    public static string? Canonicalize(string? relatedEntity, IReadOnlyDictionary<string, string> nodeIndex)
    {
        // Null or blank input comes back unchanged, not trimmed.
        if (string.IsNullOrWhiteSpace(relatedEntity)) return relatedEntity;

        var normalized = NormalizeForMatch(relatedEntity);
        return nodeIndex.TryGetValue(normalized, out var canonical)
            ? canonical
            : relatedEntity.Trim();
    }

    private static string NormalizeForMatch(string value)
    {
        var trimmed = value.Trim().ToLowerInvariant();
        // A null separator array splits on any whitespace, and joining with single spaces
        // collapses runs, e.g. "  Approve\tOrder " becomes "approve order".
        return string.Join(' ', trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
