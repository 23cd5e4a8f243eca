/*
 * Data set block: a category count plus a map of data sets, each with its hierarchy flag and
 * per-column type and constraint flags.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct DataSetColumnMetrics
{
    public required string Type { get; init; }
    public required bool Required { get; init; }
    public required bool HasUniqueValues { get; init; }
}

public readonly struct DataSetMetrics
{
    public required string DataSetId { get; init; }
    public required bool IsHierarchical { get; init; }
    public required DataSetColumnMetrics[] Columns { get; init; }
}

public readonly struct DataSetsMetrics
{
    public required int CountCategories { get; init; }
    /// <summary>
    /// Keyed by string, while each DataSetMetrics also carries its own DataSetId.
    /// </summary>
    public required Dictionary<string, DataSetMetrics> Sets { get; init; }
}
