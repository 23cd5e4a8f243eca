using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Resolves the optional Word paragraph style used by the template for bulleted lists.
/// </summary>
public static class ListStyleResolver
{
    private const string ListBulletStyleName = "List Bullet";

    /// <summary>
    /// Returns the style identifier for List Bullet when present in the document style part.
    /// </summary>
    /// <param name="mainPart">Main document part whose style definitions are inspected.</param>
    /// <returns>Style identifier string, or null if the template defines no List Bullet style.</returns>
    public static string? ResolveBulletStyleId(MainDocumentPart mainPart)
    {
        // Returns null rather than creating a style part when none exists.
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        if (styles == null)
            return null;

        // Matched by display name, ignoring case, and the first match wins.
        var bulletStyle = styles.Elements<Style>()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.StyleName?.Val?.Value, ListBulletStyleName, StringComparison.OrdinalIgnoreCase));
        var styleId = bulletStyle?.StyleId?.Value;
        // A style with the matching name but an empty or missing ID counts as absent.
        return string.IsNullOrEmpty(styleId) ? null : styleId;
    }
}
