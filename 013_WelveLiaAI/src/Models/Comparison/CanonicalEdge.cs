namespace WelveLia.AI.Models.Comparison;

/// <summary>
/// Hashable, ordered pair (source canonical, target canonical).
/// </summary>
public sealed record CanonicalEdge(string SourceCanonical, string TargetCanonical);
