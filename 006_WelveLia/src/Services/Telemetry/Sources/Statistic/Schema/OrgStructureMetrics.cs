/*
 * A level count plus a map from a string key to an array of strings.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct OrgStructureMetrics
{
    public required int Levels { get; init; }
    public required Dictionary<string, string[]> OrgStructure { get; init; }
}
