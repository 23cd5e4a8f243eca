/*
 * Aggregate statistics over process maps: totals for nodes, properties and comments, with their
 * max, median and average, plus keyed distributions and users' canvas settings.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct ProcessMapsMetrics
{
    public required int CountNodes { get; init; }
    public required int MaxNodesPerMap { get; init; }
    public required int MaxPropertiesPerNode { get; init; }
    /// <summary>
    /// Averages and medians are doubles, while maxima and totals are ints.
    /// </summary>
    public required double AverageNodesPerMap { get; init; }
    public required int CountPropertiesOnNodes { get; init; }
    public required double MedianPropertiesPerNode { get; init; }
    public required double AveragePropertiesPerNode { get; init; }
    public required int MaxCommentsPerMap { get; init; }
    public required double MedianCommentsPerMap { get; init; }
    public required double AverageCommentsPerMap { get; init; }
    public required int CountMapsWithComments { get; init; }
    public required int CountAgreementComments { get; init; }
    public required Dictionary<string, int> VersionsPerMap { get; init; }
    public required Dictionary<string, double> PercNodesPerMap { get; init; }
    public required Dictionary<int, int> MapsInFavoritesPerLevel { get; init; }
    /// <summary>
    /// This is the only class-typed member here, so copies of this struct share one
    /// UsersCanvasSettingsMetrics instance.
    /// </summary>
    public required UsersCanvasSettingsMetrics UsersCanvasSettings { get; init; }
    /// <summary>
    /// A two-level map: an outer string key, then an inner string key mapped to an int count.
    /// </summary>
    public required Dictionary<string, Dictionary<string, int>> ElementsByType { get; init; }
    public required Dictionary<string, Dictionary<string, int>> MapsByLevelNotation { get; init; }
}
