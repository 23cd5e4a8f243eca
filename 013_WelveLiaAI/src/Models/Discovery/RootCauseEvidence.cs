namespace WelveLia.AI.Models.Discovery;

/// <summary>Pipeline-derived evidence backing a root cause — distinct from
/// <see cref="WelveLia.AI.Models.Shared.Causal.DiscoveryEvidence"/> (narrative source type).</summary>
public sealed record RootCauseEvidence(
    int AffectedCases,
    int TotalOccurrences,
    double? CorrelationScore,
    string? BottleneckActivity,
    IReadOnlyList<string> TopActivities);
