using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Ensures that a Word style part contains default Normal, Heading1–6 and TOC1–4 paragraph styles.
/// Called before a document is saved so that exported documents are self-contained
/// and do not depend on Word falling back to its internal "Default Paragraph Font" for
/// unknown style IDs.
/// </summary>
public static class DefaultStylesProvider
{
    private const int HeadingLevels = 6;
    private const int TocLevels = 4;
    private const string NormalStyleId = "Normal";
    private const string HeadingStyleIdPrefix = "Heading";

    /// <summary>
    /// Adds Normal and Heading1–6 paragraph styles to the main style part when they are missing.
    /// Must be called before <see cref="WordprocessingDocument.Save"/>.
    /// </summary>
    public static void EnsureHeadingStyles(MainDocumentPart mainPart)
    {
        // Creates the style part when absent, so the document has one after this call.
        var stylePart = mainPart.StyleDefinitionsPart ?? mainPart.AddNewPart<StyleDefinitionsPart>();
        var styles = stylePart.Styles ?? (stylePart.Styles = new Styles());

        // Only style IDs are checked, and the comparison is case-sensitive. A style already
        // present under the same ID keeps its own definition.
        var existingIds = styles
            .Elements<Style>()
            .Select(style => style.StyleId?.Value)
            .Where(styleId => styleId != null)
            .ToHashSet()!;

        // The heading and TOC styles added here are based on Normal.
        if (!existingIds.Contains(NormalStyleId))
            styles.AppendChild(CreateNormalStyle());

        for (var level = 1; level <= HeadingLevels; level++)
        {
            var styleId = $"{HeadingStyleIdPrefix}{level}";
            if (!existingIds.Contains(styleId))
                styles.AppendChild(CreateHeadingStyle(level));
        }

        // Writes the modified style tree back to the style part.
        styles.Save();
    }

    /// <summary>
    /// Adds TOC1–4 paragraph styles to the main style part when they are missing.
    /// Must be called before <see cref="WordprocessingDocument.Save"/>.
    /// </summary>
    public static void EnsureTableOfContentsStyles(MainDocumentPart mainPart)
    {
        // Normal is not added here, although the TOC styles are based on it. EnsureHeadingStyles
        // adds it.
        var stylePart = mainPart.StyleDefinitionsPart ?? mainPart.AddNewPart<StyleDefinitionsPart>();
        var styles = stylePart.Styles ?? (stylePart.Styles = new Styles());

        var existingIds = styles
            .Elements<Style>()
            .Select(style => style.StyleId?.Value)
            .Where(styleId => styleId != null)
            .ToHashSet()!;

        for (var level = 1; level <= TocLevels; level++)
        {
            var styleId = $"TOC{level}";
            if (!existingIds.Contains(styleId))
                styles.AppendChild(CreateTocStyle(level));
        }

        styles.Save();
    }

    /// <summary>
    /// Position in twips (1/20 pt) of the right-aligned dot-leader tab for page numbers. 9355 twips
    /// is about 6.5 in.
    /// </summary>
    private const int TocPageNumberTabPosition = 9355;

    /// <summary>
    /// Creates a basic TOC1–4 paragraph style with increasing indentation per level.
    /// </summary>
    private static Style CreateTocStyle(int level)
    {
        // Each level indents a further 220 twips: TOC1 0, TOC2 220, TOC3 440, TOC4 660.
        var indentTwips = (level - 1) * 220;

        return new Style(
            new StyleName { Val = $"toc {level}" },
            new BasedOn { Val = NormalStyleId },
            new NextParagraphStyle { Val = NormalStyleId },
            new UIPriority { Val = 39 },
            new StyleParagraphProperties(
                new SpacingBetweenLines { After = "100" },
                new Indentation { Left = indentTwips.ToString() },
                new Tabs(new TabStop
                {
                    Val = TabStopValues.Right,
                    Leader = TabStopLeaderCharValues.Dot,
                    Position = TocPageNumberTabPosition
                }))
        )
        {
            Type = StyleValues.Paragraph,
            StyleId = $"TOC{level}"
        };
    }

    /// <summary>
    /// Creates a normal paragraph style definition element.
    /// </summary>
    private static Style CreateNormalStyle() => new(
        new StyleName { Val = NormalStyleId },
        new PrimaryStyle()
    )
    {
        Type = StyleValues.Paragraph,
        StyleId = NormalStyleId,
        Default = true
    };

    /// <summary>
    /// Creates a heading paragraph style definition element for the given level (1–6).
    /// </summary>
    private static Style CreateHeadingStyle(int level)
    {
        // Half-point font size: H1 = 32 (16pt), H2 = 30 (15pt), … H6 = 22 (11pt)
        var halfPointSize = Math.Max(22, 34 - level * 2).ToString();

        // OutlineLevel is zero-based, so Heading1 gets 0 and Heading6 gets 5. KeepNext and
        // KeepLines hold a heading together with the paragraph after it.
        return new Style(
            new StyleName { Val = $"heading {level}" },
            new BasedOn { Val = NormalStyleId },
            new NextParagraphStyle { Val = NormalStyleId },
            new UIPriority { Val = 9 },
            new PrimaryStyle(),
            new StyleParagraphProperties(
                new KeepNext(),
                new KeepLines(),
                new SpacingBetweenLines { Before = "240", After = "60" },
                new OutlineLevel { Val = level - 1 }),
            new StyleRunProperties(
                new Bold(),
                new FontSize { Val = halfPointSize },
                new FontSizeComplexScript { Val = halfPointSize })
        )
        {
            Type = StyleValues.Paragraph,
            StyleId = $"{HeadingStyleIdPrefix}{level}"
        };
    }
}
