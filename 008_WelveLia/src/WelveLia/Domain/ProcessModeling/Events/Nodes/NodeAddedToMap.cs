using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Published when a new node is added to a map.
///
/// The optional per-kind payload fields (label and text style, nested or
/// referenced map, markers, label placement, object source binding) are
/// flattened at the top level of the event record.
/// </summary>
[DomainEventType("NodeAddedToMap")]
public sealed record NodeAddedToMap : DomainEvent, IElementCreatedEvent
{
    /// <summary>
    /// Leaves every property at its default; Type stays null despite its non-nullable declaration
    /// until an initializer sets it.
    /// </summary>
    public NodeAddedToMap()
    {
    }

    /// <summary>
    /// System.Text.Json calls this when reading. Each parameter must match a property name, and a
    /// field missing from the JSON takes the parameter's default, so the optional ones come back
    /// null.
    /// </summary>
    [JsonConstructor]
    public NodeAddedToMap(
        Guid nodeId,
        double x,
        double y,
        double width,
        double height,
        string type,
        Guid? groupId,
        // Optional / nullable per-kind payload fields below.
        string? label = null,
        string? textColor = null,
        string? fillColor = null,
        bool? borderDashed = null,
        string? borderColor = null,
        int? fontSize = null,
        bool? fontBold = null,
        bool? fontItalic = null,
        bool? fontUnderline = null,
        bool? fontStrikethrough = null,
        Guid? nestedMapId = null,
        Guid? referencedMapId = null,
        List<NotationElementMarkerType>? markers = null,
        LabelPlacementType? labelPlacement = null,
        Guid? objectSourceDataSetId = null,
        string? objectSourceRowKey = null)
    {
        NodeId = nodeId;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        Type = type;
        GroupId = groupId;
        Label = label;
        TextColor = textColor;
        FillColor = fillColor;
        BorderDashed = borderDashed;
        BorderColor = borderColor;
        FontSize = fontSize;
        FontBold = fontBold;
        FontItalic = fontItalic;
        FontUnderline = fontUnderline;
        FontStrikethrough = fontStrikethrough;
        NestedMapId = nestedMapId;
        ReferencedMapId = referencedMapId;
        // Keeps the caller's list instance, so later changes to that list show through this event.
        // Null and an empty list are different values.
        Markers = markers;
        LabelPlacement = labelPlacement;
        ObjectSourceDataSetId = objectSourceDataSetId;
        ObjectSourceRowKey = objectSourceRowKey;
    }

    /// <summary>The ID of the newly added node.</summary>
    public Guid NodeId { get; init; }

    /// <summary>The X coordinate of the node.</summary>
    public double X { get; init; }

    /// <summary>The Y coordinate of the node.</summary>
    public double Y { get; init; }

    /// <summary>The width of the node.</summary>
    public double Width { get; init; }

    /// <summary>The height of the node.</summary>
    public double Height { get; init; }

    /// <summary>The node type discriminator string.</summary>
    public string Type { get; init; } = null!;

    /// <summary>The ID of the group containing the node, if any.</summary>
    public Guid? GroupId { get; init; }

    // -----------------------------------------------------------------
    // Per-kind payload fields (flattened on the event).
    // -----------------------------------------------------------------

    // Label / text style overrides
    public string? Label { get; init; }
    /// <summary>
    /// Null in these style fields means no value was given; for the bool? fields null is distinct
    /// from false.
    /// </summary>
    public string? TextColor { get; init; }
    public string? FillColor { get; init; }
    public bool? BorderDashed { get; init; }
    public string? BorderColor { get; init; }
    public int? FontSize { get; init; }
    public bool? FontBold { get; init; }
    public bool? FontItalic { get; init; }
    public bool? FontUnderline { get; init; }
    public bool? FontStrikethrough { get; init; }

    // Nested map
    public Guid? NestedMapId { get; init; }

    // Referenced map
    public Guid? ReferencedMapId { get; init; }

    // Markers
    public List<NotationElementMarkerType>? Markers { get; init; }

    // Label placement
    public LabelPlacementType? LabelPlacement { get; init; }

    // Object source binding
    public Guid? ObjectSourceDataSetId { get; init; }
    /// <summary>
    /// Set independently of ObjectSourceDataSetId; either may be null while the other has a value.
    /// </summary>
    public string? ObjectSourceRowKey { get; init; }

    /// <inheritdoc />
    Guid IElementEvent.ElementId => NodeId;
}
