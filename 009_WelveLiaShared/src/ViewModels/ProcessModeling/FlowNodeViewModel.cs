/*
 * Defines the shape of a flow node for the view layer. An outer node holds the identifier, type,
 * z-index and an optional position, and wraps a data object. The data object holds the label,
 * size, parent and source links, approval status, capability and permission flags, styling,
 * callouts and callout properties. Callouts and callout property items carry their own styling and
 * file entities. All types are mutable property bags with no behavior, and several non-nullable
 * members use default!, which leaves reference types null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelveLia.Shared.Constants;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.Enums;

namespace WelveLia.Shared.ViewModels.ProcessModeling;

public class FlowNodeViewModel
{
    public Guid Id { get; set; }

    public string? Type { get; set; }

    public FlowNodePositionViewModel? Position { get; set; }

    public FlowNodeDataViewModel? Data { get; set; }

    public int? ZIndex { get; set; }
}

public class FlowNodeDataViewModel
{
    public Guid Id { get; set; }

    public string? Label { get; set; }

    public int Time { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public Guid? ParentId { get; set; }

    public int? ParentVersion { get; set; }

    public string? CalloutParentId { get; set; }

    /// <summary>
    /// default! only silences the nullable warning, so this list stays null until assigned, unlike
    /// Icons, which starts empty.
    /// </summary>
    public List<FlowNodeDataCalloutViewModel> Callouts { get; set; } = default!;

    public Guid? SourceId { get; set; }

    public int? SourceVersion { get; set; }

    public Guid? RoadGroupId { get; set; }

    /// <summary>
    /// default! on an enum gives the member whose value is 0.
    /// </summary>
    public ApprovalState Status { get; set; } = default!;

    public int Version { get; set; }

    public bool CanHaveChilds { get; set; }

    public bool CanHaveOuterText { get; set; }

    public bool CanHaveInnerNodes { get; set; }

    public bool CanHaveBoundaryNodes { get; set; }

    public bool CanHaveMarkers { get; set; }

    public bool CanAttachToBorder { get; set; }

    public bool IsBoundary { get; set; }

    /// <summary>
    /// Null until assigned; the defaults in StyleViewModel apply only once an instance is created.
    /// </summary>
    public StyleViewModel Styling { get; set; } = default!;

    public FlowNodeCalloutPropsViewModel? CalloutProps { get; set; }

    public List<string> Icons { get; set; } = [];

    public Dictionary<string, string>? Props { get; set; }

    public List<NotationElementMarkerType>? Markers { get; set; }

    public bool HasLinks { get; set; }

    public bool CanCreateCallout { get; set; }

    public bool IsAllowToRead { get; set; }

    public bool IsAllowToEdit { get; set; }

    public List<Guid>? IsEditing { get; set; }

    public int? NotationId { get; set; }

    public LabelPlacementType? LabelPlacement { get; set; }

    public FlowNodePositionViewModel? OriginalPosition { get; set; }
}

public class FlowNodeDataCalloutViewModel
{
    public Guid Id { get; set; }

    public Guid? GroupId { get; set; }

    /// <summary>
    /// default! on these value types adds nothing to the plain defaults: false for bools, 0 for
    /// numbers.
    /// </summary>
    public bool Locked { get; set; } = default!;

    public double X { get; set; } = default!;

    public double Y { get; set; } = default!;

    public double Width { get; set; } = default!;

    public double Height { get; set; } = default!;

    public int Type { get; set; } = default!;

    public string? Value { get; set; }

    public List<int>? PropertyTemplateIds { get; set; }

    public bool ShowNumber { get; set; } = default!;

    public bool ShowName { get; set; } = default!;

    public bool ShowTime { get; set; } = default!;

    public StyleViewModel Styling { get; set; } = default!;
}

/// <summary>
/// Marked [Obsolete] with no message, yet Position and OriginalPosition are typed with it, so code
/// using them gets compiler warnings.
/// </summary>
[Obsolete]
public class FlowNodePositionViewModel
{
    public double X { get; set; }

    public double Y { get; set; }
}

public class FlowNodeCalloutPropsViewModel
{
    /// <summary>
    /// Null until assigned, despite the non-nullable type.
    /// </summary>
    public List<FlowNodeCalloutPropsItemViewModel> Props { get; set; } = default!;

    public string? Number { get; set; }

    public string? Name { get; set; }

    public int Time { get; set; }
}

public class FlowNodeCalloutPropsItemViewModel
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Value { get; set; }

    public List<FileEntityViewModel>? FileEntities { get; set; }

    /// <summary>
    /// Omitted from written JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? AdditionalValue { get; set; }

    /// <summary>
    /// Declared nullable and set to default!, so it starts null.
    /// </summary>
    public List<uint>? KeyIndexes { get; set; } = default!;

    public int ParentPropId { get; set; }
}

public class StyleViewModel
{
    public Guid Id { get; set; } = Guid.Empty;

    /// <summary>
    /// Colors default to CSS var() references, so the actual color comes from the page's custom
    /// properties. Font size starts at 14 and Id at the empty Guid.
    /// </summary>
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
