/*
 * Immutable records describe a canvas: nodes placed at X and Y with text and an optional group or
 * nested map, and typed connectors joining two node ids.
 */
namespace WelveLia.ApiControllers.ProcessModeling.Tree;

public record CanvasNodeDto
{
    public Guid NodeId { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public string Type { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public Guid? GroupId { get; init; }

    /// <summary>
    /// Unlike Type and Text, Markers has no default, so it stays null unless set.
    /// </summary>
    public List<Shared.Constants.NotationElementMarkerType> Markers { get; init; }

    public Guid? NestedMapId { get; init; }
}

public record CanvasConnectorDto
{
    public Guid ConnectorId { get; init; }

    public Guid FromNodeId { get; init; }

    public Guid ToNodeId { get; init; }

    public Shared.Enums.ConnectionType Type { get; init; }
}
