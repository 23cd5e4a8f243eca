namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Represents the style properties for a node in the map.
/// </summary>
public record MapNodeStyleDto : IDimensionsDto
{
    /// <summary>
    /// Gets the text color of the node.
    /// </summary>
    public string TextColor { get; init; } = "var(--fg-gray-primary)";

    /// <summary>
    /// Gets the fill color of the node.
    /// </summary>
    public string FillColor { get; init; } = "var(--bg-accent)";

    /// <summary>
    /// Gets a value indicating whether the node border is dashed.
    /// </summary>
    public bool BorderDashed { get; init; } = false;

    /// <summary>
    /// Gets the border color of the node.
    /// </summary>
    public string BorderColor { get; init; } = "var(--fg-gray-primary)";

    /// <summary>
    /// Gets the font size of the node text.
    /// </summary>
    public int FontSize { get; init; } = 14;

    /// <summary>
    /// Gets a value indicating whether the node text is bold.
    /// </summary>
    public bool FontBold { get; init; } = false;

    /// <summary>
    /// Gets a value indicating whether the node text is italic.
    /// </summary>
    public bool FontItalic { get; init; } = false;

    /// <summary>
    /// Gets a value indicating whether the node text is underlined.
    /// </summary>
    public bool FontUnderline { get; init; } = false;

    /// <summary>
    /// Gets a value indicating whether the node text has strikethrough.
    /// </summary>
    public bool FontStrikethrough { get; init; } = false;

    /// <summary>
    /// Gets the width of the node.
    /// </summary>
    public double Width { get; init; }

    /// <summary>
    /// Gets the height of the node.
    /// </summary>
    public double Height { get; init; }
}
