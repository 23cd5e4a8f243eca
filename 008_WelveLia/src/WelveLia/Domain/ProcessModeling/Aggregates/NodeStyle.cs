using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Visual styling applied to a node shape and its label.
/// </summary>
/// <param name="TextColor">Label text color.</param>
/// <param name="FillColor">Node fill color.</param>
/// <param name="BorderDashed">Whether the node border is dashed instead of solid.</param>
/// <param name="BorderColor">Node border color.</param>
/// <param name="FontSize">Label font size.</param>
/// <param name="FontBold">Whether the label is bold.</param>
/// <param name="FontItalic">Whether the label is italic.</param>
/// <param name="FontUnderline">Whether the label is underlined.</param>
/// <param name="FontStrikethrough">Whether the label has a strikethrough.</param>
/// <param name="LabelPlacement">Position of the label relative to the node.</param>
public record NodeStyle
{
    /// <summary>
    /// The defaults are CSS custom-property references, so an unstyled node follows the theme
    /// variables. Nothing checks the format, so any CSS color string is accepted.
    /// </summary>
    public string TextColor { get; init; } = "var(--fg-gray-primary)";
    public string FillColor { get; init; } = "var(--bg-accent)";
    public bool BorderDashed { get; init; } = false;
    public string BorderColor { get; init; } = "var(--fg-gray-primary)";
    public int FontSize { get; init; } = 14;
    public bool FontBold { get; init; } = false;
    public bool FontItalic { get; init; } = false;
    public bool FontUnderline { get; init; } = false;
    public bool FontStrikethrough { get; init; } = false;
    /// <summary>
    /// Null means no placement was chosen. This is the only style member without a concrete
    /// default.
    /// </summary>
    public LabelPlacementType? LabelPlacement { get; init; } = null;
}
