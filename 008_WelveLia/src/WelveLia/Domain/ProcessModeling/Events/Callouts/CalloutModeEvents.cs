/*
 * Defines the domain events for callouts: style changes, value changes, and attaching or detaching
 * a property template. Each exposes its CalloutId as the IElementEvent element id.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Callouts;

/// <summary>
/// Every style field is nullable, so one event can carry any subset of text colour, size and font
/// flags.
/// </summary>
[DomainEventType("CalloutStyleUpdatedOnMap")]
public sealed record CalloutStyleUpdatedOnMap(
    Guid CalloutId,
    string? TextColor,
    int? FontSize,
    bool? FontBold,
    bool? FontItalic,
    bool? FontUnderline,
    bool? FontStrikethrough)
    : DomainEvent, IElementEvent
{
    /// <summary>
    /// Explicit interface implementation maps CalloutId onto the element id without adding a public
    /// ElementId member.
    /// </summary>
    Guid IElementEvent.ElementId => CalloutId;
}

[DomainEventType("CalloutValueUpdatedOnMap")]
public sealed record CalloutValueUpdatedOnMap(
    Guid CalloutId,
    string NewValue)
    : DomainEvent, IElementEvent
{
    Guid IElementEvent.ElementId => CalloutId;
}

/// <summary>
/// Through ISubElementEvent the property template id also works as a key within the callout.
/// </summary>
[DomainEventType("PropertyTemplateAttachedToCallout")]
public sealed record PropertyTemplateAttachedToCallout(
    Guid CalloutId,
    int PropertyTemplateId)
    : DomainEvent, ISubElementEvent, IElementEvent
{
    Guid IElementEvent.ElementId => CalloutId;

    /// <summary>
    /// The int id is boxed as object; the attach and detach events use the same key, so both refer
    /// to the same sub-element.
    /// </summary>
    object ISubElementEvent.SubElementKey => PropertyTemplateId;
}

[DomainEventType("PropertyTemplateDetachedFromCallout")]
public sealed record PropertyTemplateDetachedFromCallout(
    Guid CalloutId,
    int PropertyTemplateId)
    : DomainEvent, ISubElementEvent, IElementEvent
{
    Guid IElementEvent.ElementId => CalloutId;

    object ISubElementEvent.SubElementKey => PropertyTemplateId;
}
