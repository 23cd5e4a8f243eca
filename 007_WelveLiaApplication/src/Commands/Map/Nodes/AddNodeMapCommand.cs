using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Adds a new node to a process map.
/// </summary>
public sealed record AddNodeMapCommand : BaseMapCommand
{
    /// <summary>
    /// Gets or initializes the unique identifier for this node.
    /// </summary>
    public required Guid NodeId { get; init; }

    /// <summary>
    /// Gets or initializes the X coordinate of the node in the map canvas.
    /// </summary>
    public required double X { get; init; }

    /// <summary>
    /// Gets or initializes the Y coordinate of the node in the map canvas.
    /// </summary>
    public required double Y { get; init; }

    /// <summary>
    /// Gets or initializes the width of the node.
    /// </summary>
    [Range(1, double.MaxValue)]
    public required double Width { get; init; }

    /// <summary>
    /// Gets or initializes the height of the node.
    /// </summary>
    [Range(1, double.MaxValue)]
    public required double Height { get; init; }

    /// <summary>
    /// Gets or initializes the type of the node.
    /// </summary>
    [MinLength(1)]
    public required string Type { get; init; }

    /// <summary>
    /// Gets or initializes the optional group ID for this node.
    /// </summary>
    public Guid? GroupId { get; init; }

    /// <summary>
    /// Gets or initializes the optional label text displayed on the node.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Gets or initializes the optional text color for the node label.
    /// </summary>
    public string? TextColor { get; init; }

    /// <summary>
    /// Gets or initializes the optional fill color for the node.
    /// </summary>
    public string? FillColor { get; init; }

    /// <summary>
    /// Gets or initializes whether the node border should be displayed as dashed.
    /// </summary>
    public bool? BorderDashed { get; init; }

    /// <summary>
    /// Gets or initializes the optional border color for the node.
    /// </summary>
    public string? BorderColor { get; init; }

    /// <summary>
    /// Gets or initializes the optional font size for the node label.
    /// </summary>
    public int? FontSize { get; init; }

    /// <summary>
    /// Gets or initializes whether the node label font should be bold.
    /// </summary>
    public bool? FontBold { get; init; }

    /// <summary>
    /// Gets or initializes whether the node label font should be italic.
    /// </summary>
    public bool? FontItalic { get; init; }

    /// <summary>
    /// Gets or initializes whether the node label font should be underlined.
    /// </summary>
    public bool? FontUnderline { get; init; }

    /// <summary>
    /// Gets or initializes whether the node label font should have strikethrough formatting.
    /// </summary>
    public bool? FontStrikethrough { get; init; }

    /// <summary>
    /// Gets or initializes the optional list of marker types to display on this node.
    /// </summary>
    public List<NotationElementMarkerType>? Markers { get; init; }

    /// <summary>
    /// Gets or initializes the optional nested map ID for this node (for hierarchical maps).
    /// </summary>
    public Guid? NestedMapId { get; init; }

    /// <summary>
    /// Gets or initializes the GUID of the map being referenced by this node.
    /// </summary>
    public Guid? ReferencedMapId { get; init; }

    /// <summary>
    /// Gets or initializes the title of the map being referenced by this node.
    /// </summary>
    public string? ReferencedMapTitle { get; init; }

    /// <summary>
    /// Gets or initializes the label placement strategy for the shape name.
    /// </summary>
    public LabelPlacementType? LabelPlacement { get; init; }

    /// <summary>
    /// Gets or initializes the optional list of properties for this node.
    /// </summary>
    public List<NodePropertyState>? Properties { get; init; }

    /// <summary>
    /// Gets or initializes the optional ObjectSourceDataSet GUID for field binding.
    /// </summary>
    public Guid? ObjectSourceDataSetId { get; init; }

    /// <summary>
    /// Gets or initializes the optional row identifier in the source data set.
    /// </summary>
    public string? ObjectSourceRowKey { get; init; }
}
