/*
 * Geometry, text, grouping and notation data for updating one node, together with a Version
 * number.
 */
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.InputModels;

public class NodeUpdateRequest
{
    public Guid Id { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Height { get; set; }

    public double Width { get; set; }

    public string? Text { get; set; }

    /// <summary>
    /// Nullable members such as this stay null when omitted, while X, Y, Height, Width and Version
    /// default to 0.
    /// </summary>
    public LabelPlacementType? TextPlacement { get; set; }

    public Guid? GroupId { get; set; }

    public int Version { get; set; }

    public string? Type { get; set; }

    public int? NotationElementId { get; set; }

    public bool? IsText { get; set; }

    public bool? IsHeightResize { get; set; }

    public List<NotationElementMarkerType>? Markers { get; set; }
}
