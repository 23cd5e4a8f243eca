/*
 * Holds an immutable snapshot of one callout: its identity, owning node, position and size, text,
 * optional group, which details to display, and optional text styling.
 */
namespace WelveLia.Domain.ProcessModeling.Aggregates
{
    /// <summary>
    /// The trailing parameters default to null, so callers can omit them; record equality compares
    /// PropertyTemplateIds by list reference, not by contents.
    /// </summary>
    public record CalloutState(
        Guid CalloutId,
        Guid NodeId,
        double X,
        double Y,
        double Width,
        double Height,
        string Value,
        Guid? GroupId,
        bool ShowNumber,
        bool ShowName,
        bool ShowTime,
        List<int>? PropertyTemplateIds = null,
        string? TextColor = null,
        int? FontSize = null,
        bool? FontBold = null,
        bool? FontItalic = null,
        bool? FontUnderline = null,
        bool? FontStrikethrough = null
    );

}
