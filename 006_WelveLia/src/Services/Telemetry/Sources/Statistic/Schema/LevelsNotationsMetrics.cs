/*
 * Available notations, the number of levels, and a map from name to flag for modeling rules.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct LevelsNotationsMetrics
{
    public required string[] AvailableNotation { get; init; }
    public required int NumberOfLevels { get; init; }
    public required Dictionary<string, bool> ModelingRules { get; init; }
}
