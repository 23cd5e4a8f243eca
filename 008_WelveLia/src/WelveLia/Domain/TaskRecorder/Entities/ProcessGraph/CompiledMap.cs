/*
 * Models a compiled map for serialization: a root with size, paper settings and an optional
 * project id, holding child nodes and connectors that link nodes by Guid. The root, each node and
 * each connector get a fresh Guid on construction unless one is assigned. Nodes carry position,
 * size and a style whose colour defaults are CSS variable strings. Connectors carry marker names,
 * endpoint point indexes and waypoints.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;

public sealed class CompiledMap
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// The root Type defaults to superProcess, while a node's Type defaults to an empty string
    /// until it is set.
    /// </summary>
    public string Type { get; set; } = "superProcess";

    public int? NotationElementId { get; set; }

    public int? NodeTemplateId { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public int PaperType { get; set; }

    public bool PaperEnabled { get; set; }

    public Guid? ProjectId { get; set; }

    public List<CompiledMapNode> Children { get; set; } = new();

    public List<CompiledMapConnector> Connectors { get; set; } = new();
}

public sealed class CompiledMapNode
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Text { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public int? NotationElementId { get; set; }

    public int? NodeTemplateId { get; set; }

    /// <summary>
    /// Serialized under the lowercase name style. Each node starts with its own default style
    /// object.
    /// </summary>
    [JsonPropertyName("style")] public CompiledMapNodeStyle Style { get; set; } = new();

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}

public sealed class CompiledMapNodeStyle
{
    public string TextColor { get; set; } = "var(--fg-gray-primary)";

    public string FillColor { get; set; } = "var(--bg-accent)";

    public string BorderColor { get; set; } = "var(--fg-gray-primary)";

    public int FontSize { get; set; } = 14;

    public bool BorderDashed { get; set; }

    public bool FontBold { get; set; }

    public bool FontItalic { get; set; }

    public bool FontUnderline { get; set; }

    public bool FontStrikethrough { get; set; }
}

public sealed class CompiledMapConnector
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Text { get; set; } = string.Empty;

    public string Type { get; set; } = "step";

    public string MarkerStart { get; set; } = string.Empty;

    public string MarkerEnd { get; set; } = "arrowclosed";

    /// <summary>
    /// BeginNodeId and EndNodeId hold CompiledMapNode Ids. Nothing in this class checks that those
    /// nodes exist.
    /// </summary>
    public Guid BeginNodeId { get; set; }

    public Guid EndNodeId { get; set; }

    public int BeginNodePointIndex { get; set; }

    public int EndNodePointIndex { get; set; }

    /// <summary>
    /// Computed on every read from BeginNodePointIndex through ConnectorAnchors.FromLegacyHandle,
    /// so only the index is stored. TargetAnchor works the same way from EndNodePointIndex.
    /// </summary>
    public ConnectorAnchor SourceAnchor => ConnectorAnchors.FromLegacyHandle(BeginNodePointIndex);
    
    public ConnectorAnchor TargetAnchor => ConnectorAnchors.FromLegacyHandle(EndNodePointIndex);

    public List<CompiledMapConnectorWaypoint> Waypoints { get; set; } = new();
}

public sealed class CompiledMapConnectorWaypoint
{
    public double X { get; set; }

    public double Y { get; set; }

    public int Index { get; set; }
}
