/*
 * Turns TipTap inline nodes and their marks into Word runs appended to a paragraph.
 * AppendInlineContent walks a node's children. Text goes through CreateRun and, when its link mark
 * has a usable href, is wrapped in a Hyperlink backed by an external relationship on the main
 * part. Property placeholders are resolved through PlaceholderResolver, hard breaks become break
 * runs, and every other child type is dropped. CreateRun builds one RunProperties from the marks,
 * with private helpers parsing the JSON attributes for text style and highlight.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Helper class for creating Word runs with formatting
/// </summary>
public static class TextRunHelpers
{
    public static void AppendInlineContent(Paragraph paragraph, TipTapNode parentNode, ConversionContext context)
    {
        if (parentNode.Content == null)
            return;

        foreach (var child in parentNode.Content)
        {
            // A text node with null Text is skipped silently, like an unknown node type.
            if (child.Type == "text" && child.Text != null)
            {
                var run = CreateRun(child.Text, child.Marks);
                var hrefValue = GetLinkHref(child.Marks);
                // If the href is blank or no URI can be built from it, the run is appended
                // plainly. It still carries the blue, underlined link styling from CreateRun but
                // is not clickable.
                if (hrefValue != null && TryBuildHyperlinkUri(hrefValue, out var uri))
                {
                    // The relationship is registered as external, and the Hyperlink refers to it
                    // by id. The run is placed inside the hyperlink rather than directly in the
                    // paragraph.
                    var relationship = context.MainPart.AddHyperlinkRelationship(uri, true);
                    var hyperlink = new Hyperlink(run) { Id = relationship.Id };
                    paragraph.AppendChild(hyperlink);
                    continue;
                }

                paragraph.AppendChild(run);
            }
            else if (child.Type == "propertyPlaceholder")
            {
                // Render the resolved placeholder value as a plain text run
                var displayText = PlaceholderResolver.Resolve(child, context);

                // The placeholder run gets no RunProperties, so any marks on the placeholder node
                // are not applied. Preserve keeps leading and trailing spaces in the resolved
                // value.
                var runElements = new OpenXmlElement[]
                {
                    new Text(displayText) { Space = SpaceProcessingModeValues.Preserve }
                };

                var run = new Run(runElements);
                paragraph.AppendChild(run);
            }
            else if (child.Type == "hardBreak")
            {
                paragraph.AppendChild(new Run(new Break()));
            }
        }
    }

    /// <summary>
    /// Create a Word run with text and marks applied
    /// </summary>
    public static Run CreateRun(string text, List<TipTapMark>? marks)
    {
        var run = new Run();
        var runProperties = new RunProperties();

        // This flag keeps an empty properties element off runs that have no recognised marks. The
        // link mark does not set it here.
        var hasProperties = false;

        if (marks != null)
        {
            foreach (var mark in marks)
            {
                switch (mark.Type)
                {
                    case "bold":
                        runProperties.Bold = new Bold();
                        hasProperties = true;
                        break;

                    case "italic":
                        runProperties.Italic = new Italic();
                        hasProperties = true;
                        break;

                    case "underline":
                        runProperties.Underline = new Underline { Val = UnderlineValues.Single };
                        hasProperties = true;
                        break;

                    case "strike":
                        runProperties.Strike = new Strike();
                        hasProperties = true;
                        break;

                    case "textStyle":
                        // Text style and highlight set the flag even when their attributes are
                        // missing or invalid, so an empty RunProperties can still be attached.
                        ApplyTextStyle(runProperties, mark);
                        hasProperties = true;
                        break;

                    case "highlight":
                        ApplyHighlight(runProperties, mark);
                        hasProperties = true;
                        break;
                }
            }
        }

        if (hasProperties)
        {
            run.RunProperties = runProperties;
        }

        // Preserve stops Word from collapsing leading or trailing whitespace in the text.
        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

        if (marks != null && marks.Any(mark => mark.Type == "link"))
        {
            var linkMark = marks.First(mark => mark.Type == "link");
            if (linkMark.Attrs?.TryGetValue("href", out var hrefValue) == true &&
                hrefValue.ValueKind == JsonValueKind.String)
            {
                runProperties.Color = new Color { Val = "0563C1" };
                runProperties.Underline = new Underline { Val = UnderlineValues.Single };
                hasProperties = true;
                if (!run.Elements<RunProperties>().Any())
                {
                    run.RunProperties = runProperties;
                }
            }
        }

        return run;
    }

    private static bool TryBuildHyperlinkUri(string href, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(href, UriKind.Absolute, out uri))
        {
            return true;
        }

        return Uri.TryCreate($"https://{href}", UriKind.Absolute, out uri);
    }

    private static string? GetLinkHref(List<TipTapMark>? marks)
    {
        // Only the first link mark counts, and a blank or non-string href is treated as no link.
        var linkMark = marks?.FirstOrDefault(mark => mark.Type == "link");
        if (linkMark?.Attrs?.TryGetValue("href", out var hrefValue) == true &&
            hrefValue.ValueKind == JsonValueKind.String)
        {
            var href = hrefValue.GetString();
            return string.IsNullOrWhiteSpace(href) ? null : href;
        }

        return null;
    }

    /// <summary>
    /// Parse alignment attribute to JustificationValues
    /// </summary>
    public static JustificationValues ParseJustification(string alignment)
    {
        // Any value other than center, right or justify, including an empty string, falls back to
        // Left. Word calls full justification Both.
        return alignment switch
        {
            "center" => JustificationValues.Center,
            "right" => JustificationValues.Right,
            "justify" => JustificationValues.Both,
            _ => JustificationValues.Left
        };
    }

    /// <summary>
    /// Apply text style (color, font-size, font-family) to run properties
    /// </summary>
    private static void ApplyTextStyle(RunProperties runProperties, TipTapMark mark)
    {
        if (mark.Attrs == null) return;

        // Color attribute (e.g., "#ff0000")
        if (mark.Attrs.TryGetValue("color", out var colorValue) && colorValue.ValueKind == JsonValueKind.String)
        {
            var color = colorValue.GetString() ?? "";
            // Only a leading # is stripped, so "#ff0000" becomes "ff0000". The value is not
            // validated, and other formats pass through unchanged.
            runProperties.Color = new Color { Val = color.TrimStart('#') };
        }

        // FontSize attribute (e.g., "10pt")
        if (mark.Attrs.TryGetValue("fontSize", out var fontSize) && fontSize.ValueKind == JsonValueKind.String)
        {
            var fontSizeStr = (fontSize.GetString() ?? string.Empty).Trim();
            if (fontSizeStr.EndsWith("px", StringComparison.OrdinalIgnoreCase) ||
                fontSizeStr.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                // The two-character unit is cut off without conversion, so px is treated as
                // points. For example, "16px" gives 16 and then 32 half-points.
                fontSizeStr = fontSizeStr[..^2];
            }

            var isValidSize = double.TryParse(fontSizeStr,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var fontSizeValue);
            // Word uses half-points, so multiply by 2
            if (isValidSize && fontSizeValue > 0)
            {
                // Worked example: "10.25pt" gives 10.25, then 20.5, which rounds away from zero to
                // 21. Unparsable, zero or negative sizes leave the size unset.
                var halfPoints = (int)Math.Round(fontSizeValue * 2, MidpointRounding.AwayFromZero);
                runProperties.FontSize = new FontSize { Val = halfPoints.ToString(CultureInfo.InvariantCulture) };
            }
        }

        // FontFamily attribute (e.g., "Arial, sans-serif")
        if (mark.Attrs.TryGetValue("fontFamily", out var fontFamily) && fontFamily.ValueKind == JsonValueKind.String)
        {
            var font = fontFamily.GetString() ?? "";
            // The whole string becomes the font name: "Arial, sans-serif" is written as is, not
            // reduced to its first family. Only the ASCII and high-ANSI font slots are set.
            runProperties.RunFonts = new RunFonts
            {
                Ascii = font,
                HighAnsi = font
            };
        }
    }

    private static void ApplyHighlight(RunProperties runProperties, TipTapMark mark)
    {
        if (mark.Attrs?.TryGetValue("color", out var colorValue) == true &&
            colorValue.ValueKind == JsonValueKind.String)
        {
            var color = colorValue.GetString() ?? "";
            // A clear-pattern shading fill gives the run an arbitrary background colour, unlike
            // Word's fixed highlight palette. Without a string color attribute, no shading is
            // added.
            runProperties.Shading = new Shading
            {
                Val = ShadingPatternValues.Clear,
                Fill = color.TrimStart('#')
            };
        }
    }
}
