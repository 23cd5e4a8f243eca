using System.Collections.Generic;

namespace WelveLia.AI.Models.Telemetry;

/// <summary>
/// Counters for the AI-insight feedback loop: how much feedback was given,
/// by type, across how many insights and users.
/// </summary>
public sealed record InsightFeedbackTelemetry
{
    /// <summary>
    /// One shared instance; its ByType dictionary is shared too, so adding counts to it changes
    /// Empty everywhere.
    /// </summary>
    public static InsightFeedbackTelemetry Empty { get; } = new();

    public int Total { get; init; }
    public Dictionary<string, int> ByType { get; init; } = new();
    public int DistinctInsights { get; init; }
    public int DistinctUsers { get; init; }
}
