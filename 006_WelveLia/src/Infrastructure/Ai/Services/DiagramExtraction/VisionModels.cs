using System.Text.Json.Serialization;

namespace WelveLia.Infrastructure.Ai.Services.DiagramExtraction;

// Shapes of the vision model's JSON answers, named as in the schemas of DiagramVisionExtractionService.
public sealed class VisionDiagramResult
{
    [JsonPropertyName("is_process_diagram")] public bool IsProcessDiagram { get; set; } = true;
    [JsonPropertyName("pool_title")] public string? PoolTitle { get; set; }
    [JsonPropertyName("lanes")] public List<VisionLane> Lanes { get; set; } = new();
    [JsonPropertyName("nodes")] public List<VisionNode> Nodes { get; set; } = new();
    [JsonPropertyName("edges")] public List<VisionEdge> Edges { get; set; } = new();
}

public sealed class VisionNodesResponse
{
    [JsonPropertyName("nodes")] public List<VisionNode> Nodes { get; set; } = new();
}

public sealed class VisionEdgesResponse
{
    [JsonPropertyName("edges")] public List<VisionEdge> Edges { get; set; } = new();
}

public sealed class VisionLane
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("order")] public int Order { get; set; }
}

public sealed class VisionNode
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("lane_id")] public string? LaneId { get; set; }
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("width")] public double Width { get; set; }
    [JsonPropertyName("height")] public double Height { get; set; }
    [JsonPropertyName("host_id")] public string? HostId { get; set; }
    [JsonPropertyName("marker")] public string? Marker { get; set; }
}

public sealed class VisionEdge
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("from")] public string From { get; set; } = string.Empty;
    [JsonPropertyName("to")] public string To { get; set; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; set; } = "sequence";
    [JsonPropertyName("label")] public string? Label { get; set; }
}
