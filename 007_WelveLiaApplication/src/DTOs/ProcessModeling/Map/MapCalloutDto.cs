/*
 * Converts a domain CalloutState into the map-node record used for the callout. FromDomain first
 * builds one NodeStylingDto, filling unset font values with defaults. It then reuses that styling
 * twice: its text and font fields are copied into the flat Style, and the whole object is placed
 * in Data. Data also carries the label, owning node, group and selected property template ids.
 * FromDomain leaves CalloutProps and Properties null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapCalloutDto : MapBaseNodeDto
{
    public MapCalloutDtoDataDto? Data { get; init; }

    /// <summary>
    /// These are fixed for every callout, whatever the domain state: it can be deleted but never
    /// connected to.
    /// </summary>
    public bool Connectable => false;
    public bool Deletable => true;

    /// <summary>
    /// Fill and border colors are constants, and only the text color and font flags come from the
    /// callout; for example, a null FontSize becomes 14. CalloutId serves as both the node Id and
    /// Data.Id.
    /// </summary>
    public static MapCalloutDto FromDomain(CalloutState callout)
    {
        // Default styling
        var styling = new NodeStylingDto
        {
            TextColor = callout.TextColor ?? "var(--fg-gray-primary)",
            FillColor = "var(--bg-accent)",
            BorderColor = "var(--fg-gray-primary)",
            BorderDashed = false,
            FontSize = callout.FontSize ?? 14,
            FontBold = callout.FontBold ?? false,
            FontItalic = callout.FontItalic ?? false,
            FontUnderline = callout.FontUnderline ?? false,
            FontStrikethrough = callout.FontStrikethrough ?? false
        };

        // ParentId is the group id as a string, or null without a group. CalloutParentId is the
        // owning node id as a string. Fill and border colors appear only in Data.Styling, not in
        // Style.
        return new MapCalloutDto
        {
            Id = callout.CalloutId,
            Position = new MapNodePositionDto
            {
                X = callout.X,
                Y = callout.Y
            },
            Type = "callout",
            Width = callout.Width,
            Height = callout.Height,
            ParentId = callout.GroupId?.ToString(),
            Style = new MapNodeStyleDto
            {
                Width = callout.Width,
                Height = callout.Height,
                TextColor = styling.TextColor,
                FontSize = styling.FontSize,
                FontBold = styling.FontBold,
                FontItalic = styling.FontItalic,
                FontUnderline = styling.FontUnderline,
                FontStrikethrough = styling.FontStrikethrough
            },
            Data = new MapCalloutDtoDataDto
            {
                Id = callout.CalloutId,
                Width = callout.Width,
                Height = callout.Height,
                Label = callout.Value,
                NodeId = callout.NodeId,
                CalloutParentId = callout.NodeId.ToString(),
                GroupId = callout.GroupId,
                CalloutSelectedProps = callout.PropertyTemplateIds ?? [],
                Styling = styling,
                ShowNumber = callout.ShowNumber,
                ShowName = callout.ShowName,
                ShowTime = callout.ShowTime
            }
        };
    }
}

public record MapCalloutDtoDataDto
{
    public Guid Id { get; init; }

    public Guid NodeId { get; init; }

    public double Width { get; init; }

    public double Height { get; init; }
    public string? Label { get; init; }
    public string? CalloutParentId { get; init; }
    /// <summary>
    /// FromDomain never sets this, so it stays an empty string.
    /// </summary>
    public string ClassName { get; init; } = string.Empty;
    public Guid? GroupId { get; init; }
    /// <summary>
    /// After FromDomain this is never null, because a null PropertyTemplateIds becomes an empty
    /// list.
    /// </summary>
    public List<int> CalloutSelectedProps { get; init; } = [];

    public NodeStylingDto? Styling { get; init; }
    public bool ShowNumber { get; init; }
    public bool ShowName { get; init; }
    public bool ShowTime { get; init; }

    /// <summary>
    /// System.Text.Json skips this when serializing, and FromDomain leaves it null.
    /// </summary>
    [JsonIgnore]
    public List<NodePropertyState>? Properties { get; init; }

    public CalloutPropsDto? CalloutProps { get; init; }
}

public record CalloutPropsDto
{
    public List<CalloutPropItemDto> Props { get; init; } = [];
    public string Name { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public int Time { get; init; }
}
