/*
 * Chooses which table style id generated tables should reference, looking only at table styles
 * already defined in the document's styles part. It returns null when there is no styles part, no
 * usable table style, or the chosen style has no id, so callers must be ready to leave a table
 * unstyled.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

public static class TableStyleResolver
{
    private const string DefaultTableStyleName = "Table Grid";
    private const string NormalTableStyleName = "Normal Table";

    /// <summary>
    /// Prefers the classic <c>Table Grid</c> style, falling back to the first named table style
    /// other than <c>Normal Table</c>.
    /// </summary>
    public static string? ResolveTableStyleId(MainDocumentPart mainPart)
    {
        var stylesPart = mainPart.StyleDefinitionsPart;
        var styles = stylesPart?.Styles;
        if (styles == null)
            return null;

        var tableStyles = styles.Elements<Style>()
            .Where(style => style.Type?.Value == StyleValues.Table)
            .ToList();

        var tableGrid = tableStyles.FirstOrDefault(style =>
            string.Equals(style.StyleName?.Val?.Value, DefaultTableStyleName, StringComparison.OrdinalIgnoreCase));

        // The fallback skips unnamed styles and Normal Table and takes the first remaining table
        // style in document order.
        tableGrid ??= tableStyles.FirstOrDefault(style =>
            !string.IsNullOrEmpty(style.StyleName?.Val?.Value) &&
            !string.Equals(style.StyleName?.Val?.Value, NormalTableStyleName, StringComparison.OrdinalIgnoreCase));

        var styleId = tableGrid?.StyleId?.Value;
        return !string.IsNullOrEmpty(styleId) ? styleId : null;
    }
}
