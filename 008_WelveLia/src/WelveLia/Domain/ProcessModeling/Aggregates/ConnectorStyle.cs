/*
 * Owned, immutable record of a connector's visual style; any property left unset keeps its
 * initializer default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

[Owned]
public record ConnectorStyle
{
    /// <summary>
    /// The default is a CSS var() expression rather than a literal color.
    /// </summary>
    public string? Color { get; init; } = "var(--fg-gray-primary)";

    public int FontSize { get; init; } = 14;

    public bool FontBold { get; init; }

    public bool FontItalic { get; init; }

    public bool FontUnderline { get; init; }

    public bool FontStrikethrough { get; init; }

    public double LabelPosition { get; init; } = 50;

    public string? EdgeType { get; init; }

    public string? LabelBackgroundColor { get; init; }

    public string? LabelBorderColor { get; init; }

    /// <summary>
    /// This is the only flag that defaults to true; the font flags start false.
    /// </summary>
    public bool LabelBorderVisible { get; init; } = true;

    public string? LineColor { get; init; }
}
