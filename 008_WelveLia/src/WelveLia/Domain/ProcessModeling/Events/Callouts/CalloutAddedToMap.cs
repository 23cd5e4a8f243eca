/*
 * Records the full starting state of a callout placed on a map: its ID, linked node, position,
 * size, text, display flags, optional group, property template IDs and optional font styling.
 * Every property is init-only, so the values are fixed once the object initializer finishes. The
 * parameterless constructor lets the event be built empty and filled through initializers. The
 * event is tagged with the type name "CalloutAddedToMap" and marked as an element-creation event.
 * Its element ID is CalloutId, exposed only through an explicit implementation of IElementEvent.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Callouts;

/// <summary>
/// Indicates that callout was added to map
/// </summary>
[DomainEventType("CalloutAddedToMap")]
public sealed record CalloutAddedToMap : DomainEvent, IElementCreatedEvent
{
#pragma warning disable 8618
    /// <summary>
    /// Default constructor required by the library
    /// </summary>
    public CalloutAddedToMap()
    {
        // Only Value gets a default, so it is never null even when an initializer leaves it out.
        // TextColor and PropertyTemplateIds stay null unless set, which is why nullable warning
        // 8618 is disabled around this constructor.
        Value = string.Empty;
    }
#pragma warning restore 8618

    /// <summary>
    /// Callout ID
    /// </summary>
    public Guid CalloutId { get; init; }

    /// <summary>
    /// Node ID
    /// </summary>
    public Guid NodeId { get; init; }

    /// <summary>
    /// X coordinate
    /// </summary>
    public double X { get; init; }

    /// <summary>
    /// Y coordinate
    /// </summary>
    public double Y { get; init; }

    /// <summary>
    /// Width
    /// </summary>
    public double Width { get; init; }

    /// <summary>
    /// Height
    /// </summary>
    public double Height { get; init; }

    /// <summary>
    /// Text value
    /// </summary>
    public string Value { get; init; }

    /// <summary>
    /// Whether number is shown
    /// </summary>
    public bool ShowNumber { get; init; }

    /// <summary>
    /// Whether name is shown
    /// </summary>
    public bool ShowName { get; init; }

    /// <summary>
    /// Whether time is shown
    /// </summary>
    public bool ShowTime { get; init; }

    /// <summary>
    /// Group ID
    /// </summary>
    public Guid? GroupId { get; init; }

    /// <summary>
    /// Property template IDs
    /// </summary>
    public List<int> PropertyTemplateIds { get; init; }

    /// <summary>
    /// Text color
    /// </summary>
    public string TextColor { get; init; }

    /// <summary>
    /// Font size
    /// </summary>
    public int? FontSize { get; init; }

    /// <summary>
    /// Bold font
    /// </summary>
    public bool? FontBold { get; init; }

    /// <summary>
    /// Italic font
    /// </summary>
    public bool? FontItalic { get; init; }

    /// <summary>
    /// Underlined font
    /// </summary>
    public bool? FontUnderline { get; init; }

    /// <summary>
    /// Strikethrough font
    /// </summary>
    public bool? FontStrikethrough { get; init; }

    #region IElementEvent implementation

    /// <inheritdoc cref="IElementEvent.ElementId"/>
    Guid IElementEvent.ElementId => CalloutId;

    #endregion IElementEvent implementation
}
