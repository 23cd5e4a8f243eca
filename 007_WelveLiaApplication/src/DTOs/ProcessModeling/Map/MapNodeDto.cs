/*
 * Defines the records that carry a process map node to clients, and converts a domain NodeState
 * into them. FromDomain copies the node's geometry and grouping, and writes its style twice: once
 * with the node size, once inside the data record. It sets the capability flags by looking up the
 * node type in the notation element sets.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Constants.NotationElements.Uml;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record BreadcrumbItemDto
{
    public Guid Id { get; init; }
    public string Title { get; init; } = string.Empty;
}

public record MapNodeDto : MapBaseNodeDto
{
    public MapNodeDataDto Data { get; init; }
    
    /// <summary>
    /// A null node style is replaced by a new NodeStyle, so the style fields fall back to that
    /// type's defaults instead of causing a null dereference.
    /// </summary>
    public static MapNodeDto FromDomain(NodeState node)
    {
        var style = node.Style ?? new NodeStyle();
        // ZIndex is set only for detached group element types; for any other type it stays null.
        // The outer ParentId is the node's group id as a string, not the nested map id. Markers
        // default to an empty list.
        return new MapNodeDto
        {
            Id = node.NodeId,
            Position = new MapNodePositionDto { X = node.X, Y = node.Y },
            Type = node.Type,
            Width = node.Width,
            Height = node.Height,
            ZIndex = MapServiceHelpers.IsDetachedGroupElement(node.Type) ? MapStyles.GroupElements.DEFAULT_ZINDEX : null,
            ParentId = node.GroupId?.ToString(),
            Style = new MapNodeStyleDto
            {
                TextColor = style.TextColor,
                FillColor = style.FillColor,
                BorderDashed = style.BorderDashed,
                BorderColor = style.BorderColor,
                FontSize = style.FontSize,
                FontBold = style.FontBold,
                FontItalic = style.FontItalic,
                FontUnderline = style.FontUnderline,
                FontStrikethrough = style.FontStrikethrough,
                Width = node.Width,
                Height = node.Height
            },
            Data = new MapNodeDataDto
            {
                Label = node.Label,
                NestedMapId = node.NestedMapId,
                ReferencedMapId = node.ReferencedMapId,
                GroupId = node.GroupId,
                Markers = node.Markers ?? [],
                LabelPlacement = node.LabelPlacement,
                Styling = new NodeStylingDto
                {
                    TextColor = style.TextColor,
                    FillColor = style.FillColor,
                    BorderColor = style.BorderColor,
                    BorderDashed = style.BorderDashed,
                    FontSize = style.FontSize,
                    FontBold = style.FontBold,
                    FontItalic = style.FontItalic,
                    FontUnderline = style.FontUnderline,
                    FontStrikethrough = style.FontStrikethrough
                },
                CanHaveChilds = NotationsElements.CanHaveChildProcesses.Contains(node.Type),
                CanHaveOuterText = false,
                CanHaveInnerNodes = NotationsElements.CanHaveInnerNodes.Contains(node.Type),
                CanHaveBoundaryNodes = NotationsElements.CanHaveBoundaryNodes.Contains(node.Type),
                CanHaveMarkers = BpmnElements.CanHaveMarkers.Contains(node.Type),
                CanAttachToBorder = NotationsElements.CanAttachToBorder.Contains(node.Type),
                IsBoundary = BpmnElements.BoundaryNodes.ContainsKey(node.Type) || UmlComponentsElements.AllBoundaryElements.Contains(node.Type),
                ObjectSourceDataSetId = node.ObjectSourceDataSetId,
                ObjectSourceRowKey = node.ObjectSourceRowKey
            }
        };
    }
}

/// <summary>
/// Pairs a map id with a branch id; no code here fills it.
/// </summary>
public record MapBranchDto
{
    public Guid MapId { get; init; }
    public Guid BranchId { get; init; }
}

/// <summary>
/// The capability flags are plain settable booleans, set by FromDomain from the node type.
/// </summary>
public record MapNodeDataDto : IMapNodeCapabilities
{
    public string Label { get; init; }
    public Guid? NestedMapId { get; init; }
    public Guid? ReferencedMapId { get; init; }
    /// <summary>
    /// FromDomain leaves these two titles null and NestedMapLinkBroken false; only the map ids are
    /// copied from the node.
    /// </summary>
    public string? NestedMapTitle { get; init; }
    public string? ReferencedMapTitle { get; init; }
    public bool NestedMapLinkBroken { get; init; }
    public Guid? ObjectSourceDataSetId { get; init; }
    public string? ObjectSourceRowKey { get; init; }
    /// <summary>
    /// True whenever a data set id is present, whether or not a row key is set.
    /// </summary>
    public bool IsObjectInstance => ObjectSourceDataSetId.HasValue;
    
    /// <summary>
    /// Unlike MapNodeDto.ParentId, this aliases the nested map id. SourceId below aliases the
    /// referenced map id.
    /// </summary>
    public Guid? ParentId => NestedMapId;
    public Guid? SourceId => ReferencedMapId;
    public Guid? GroupId { get; set; }

    public NodeStylingDto Styling { get; set; }
    public LabelPlacementType? LabelPlacement { get; set; }
    public List<NotationElementMarkerType> Markers { get; init; }

    // IMapNodeCapabilities
    public bool CanHaveChilds { get; set; }
    /// <summary>
    /// FromDomain sets this to false for every node type.
    /// </summary>
    public bool CanHaveOuterText { get; set; }
    public bool CanHaveInnerNodes { get; set; }
    public bool CanHaveBoundaryNodes { get; set; }
    public bool CanHaveMarkers { get; set; }
    public bool CanAttachToBorder { get; set; }
    /// <summary>
    /// True when the type is a key of the BPMN boundary dictionary or is in the UML component
    /// boundary set.
    /// </summary>
    public bool IsBoundary { get; set; }
}
