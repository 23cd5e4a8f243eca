namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Summary of map context for intelligence interaction.
/// Built from ProcessMapData (not EF entities).
/// </summary>
public sealed record MapContextSummary
{
    /// <summary>
    /// Map unique identifier.
    /// </summary>
    public required Guid MapId { get; init; }

    /// <summary>
    /// Map name.
    /// </summary>
    public required string MapName { get; init; }

    /// <summary>
    /// Total number of elements in the map.
    /// </summary>
    public required int TotalElements { get; init; }

    /// <summary>
    /// Total number of connectors in the map.
    /// </summary>
    public required int TotalConnectors { get; init; }

    /// <summary>
    /// Element counts by type (e.g., "process": 5, "role": 3).
    /// </summary>
    public required IReadOnlyDictionary<string, int> ElementCountsByType { get; init; }

    /// <summary>
    /// List of data storage elements available for context.
    /// </summary>
    public required IReadOnlyList<DataElementInfo> DataElements { get; init; }

    /// <summary>
    /// Builds a context summary from process map data.
    /// </summary>
    public static MapContextSummary BuildFrom(ProcessMapData mapData)
    {
        // Grouping uses the default case-sensitive string comparison, so "Process" and "process"
        // get separate counts. This differs from the case-insensitive data type check below. A map
        // with no elements gives an empty dictionary.
        var counts = mapData.Elements
            .GroupBy(element => element.Type)
            .ToDictionary(group => group.Key, group => group.Count());

        // Matching ignores case, so "DataStorage" and "datastorage" both qualify. Data elements
        // keep the order they have in the map.
        var dataElements = mapData.Elements
            .Where(element => DataElementTypes.Contains(element.Type))
            .Select(element => new DataElementInfo
            {
                Id = element.Id,
                Name = element.Name,
                Type = element.Type
            })
            .ToList();

        // TotalElements counts every element, so it equals the sum of the per-type counts; for
        // example, 5 process and 3 role give 8.
        return new MapContextSummary
        {
            MapId = mapData.MapId,
            MapName = mapData.MapName,
            TotalElements = mapData.Elements.Count,
            TotalConnectors = mapData.Connectors.Count,
            ElementCountsByType = counts,
            DataElements = dataElements
        };
    }

    /// <summary>
    /// OrdinalIgnoreCase makes membership independent of casing.
    /// </summary>
    private static readonly HashSet<string> DataElementTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dataStorage",
        "dataObject",
        "inputData",
        "outputData",
        "it_system",
        "database",
        "document",
        "app_component",
        "app_object",
        "techno_system_po",
        "techno_artifact",
        "product_service",
        "info_service",
        "dfd_data_storage"
    };
}

/// <summary>
/// Information about a data element in the map.
/// </summary>
public sealed record DataElementInfo
{
    /// <summary>
    /// Element unique identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Element name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Element type.
    /// </summary>
    public required string Type { get; init; }
}
