namespace WelveLia.AI.Models.Discovery;

/// <summary>A cross-referenced cause explaining an operational signal (e.g. a requeue).</summary>
public sealed record RootCause(
    string Category,
    string Title,
    string Description,
    double Confidence,
    string? RelatedActivity,
    RootCauseEvidence Evidence);
