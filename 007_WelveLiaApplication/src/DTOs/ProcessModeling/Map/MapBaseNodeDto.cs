/*
 * Describes one map node with its position, size and type string. Draggable, Selectable and
 * DragHandle are worked out from Type each time they are read, so they follow any Type value set
 * at creation.
 */
using System;
using System.Text.Json.Serialization;
using WelveLia.Shared.Helpers;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapBaseNodeDto : IDimensionsDto
{
    public Guid Id { get; init; }
    public MapNodePositionDto Position { get; init; }
    public string Type { get; init; }
    public string? ParentId { get; init; }
    /// <summary>
    /// When ZIndex is null, it is left out of the serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ZIndex { get; init; }
    public bool Draggable => MapServiceHelpers.IsDraggable(Type);
    public bool Selectable => MapServiceHelpers.IsNotRoad(Type) && !MapServiceHelpers.IsGroup(Type);
    /// <summary>
    /// Road nodes get a class selector naming their drag handle, and other nodes get an empty
    /// string.
    /// </summary>
    public string DragHandle => MapServiceHelpers.IsRoad(Type) ? ".roadNodeLineDragHandle" : string.Empty;
    public MapNodeStyleDto? Style { get; set; }
    public double Width { get; init; }
    public double Height { get; init; }
}
