/*
 * Defines the JSON shape of a client presence update, binding each member to a fixed camelCase
 * name: cursor position, selected node and edge ids, viewport position and zoom, and a chat
 * message.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.ActionHub;

public sealed record PresenceUpdateRequest
{
    /// <summary>
    /// Every member is nullable, so a message may carry any subset of these fields, and any field
    /// it leaves out reads as null.
    /// </summary>
    [JsonPropertyName("cursor")]
    public CursorPositionDto? Cursor { get; init; }

    [JsonPropertyName("selectedNodeIds")]
    public List<string>? SelectedNodeIds { get; init; }

    [JsonPropertyName("selectedEdgeIds")]
    public List<string>? SelectedEdgeIds { get; init; }

    [JsonPropertyName("viewport")]
    public ViewportStateDto? Viewport { get; init; }

    [JsonPropertyName("chatMessage")]
    public string? ChatMessage { get; init; }
}

public sealed record CursorPositionDto
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }
}

public sealed record ViewportStateDto
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    [JsonPropertyName("zoom")]
    public double Zoom { get; init; }
}
