using System.Text.RegularExpressions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>Construction-time tunables for the social network pipeline.</summary>
/// <param name="ReadLimit">Maximum number of rows read from one event source.</param>
/// <param name="IncompatiblePairs">Edges that violate a separation-of-duties rule.</param>
/// <param name="BotPerformerKeyPattern">
/// Optional case-insensitive regex matched against PerformerKey; matching nodes are tagged
/// SocialNetwork.Bot and excluded from the network.
/// </param>
public sealed record SocialNetworkOptions(
    int ReadLimit = 100000,
    IReadOnlyList<(string, string)>? IncompatiblePairs = null,
    string? BotPerformerKeyPattern = null)
{
    /// <summary>Gets the built-in defaults: a 100000-row read limit, no incompatible pairs, no bot filter.</summary>
    public static SocialNetworkOptions Default { get; } = new(ReadLimit: 100000);

    /// <summary>Insight cutoffs applied when ranking the derived findings; defaults are product-sensible.</summary>
    public PeopleInsightThresholds InsightThresholds { get; init; } = new(4, 5, 5, 5, 3);

    /// <summary>
    /// Compiled on the first read of BotRegex and reused for this instance afterwards.
    /// CultureInvariant keeps the case-insensitive match independent of the current thread culture.
    /// An invalid pattern surfaces as an exception on first access, not at construction.
    /// ToGraphOptions enables only the metrics present in the collection.
    /// </summary>
    private Regex? _botRegex;

    /// <summary>Gets the compiled bot regex, or <see langword="null"/> when no pattern is configured.</summary>
    public Regex? BotRegex
        => BotPerformerKeyPattern is null
            ? null
            : _botRegex ??= new Regex(BotPerformerKeyPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Projects this options bag plus per-request metrics onto the mining-layer graph options.
    /// </summary>
    public PeopleGraphOptions ToGraphOptions(IReadOnlyCollection<GraphMetric> metrics)
        => new(
            ComputeHandover: metrics.Contains(GraphMetric.Handover),
            ComputeWorkingTogether: metrics.Contains(GraphMetric.WorkingTogether),
            ComputeSod: metrics.Contains(GraphMetric.Sod),
            IncompatiblePairs: IncompatiblePairs);
}
