namespace WelveLia.AI.Models;

/// <summary>A process map's elements and connectors, read from its projection for AI context.</summary>
public sealed class ProcessMapData
{
    public Guid MapId { get; set; }
    public string MapName { get; set; } = string.Empty;
    public List<MapElementData> Elements { get; set; } = [];
    public List<MapConnectorData> Connectors { get; set; } = [];
}

public sealed class MapElementData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string NotationElementName { get; set; } = string.Empty;
}

public sealed class MapConnectorData
{
    public string Id { get; set; } = string.Empty;
    public string SourceElementId { get; set; } = string.Empty;
    public string TargetElementId { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string Type { get; set; } = string.Empty;
}
