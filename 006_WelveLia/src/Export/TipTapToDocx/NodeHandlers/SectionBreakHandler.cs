using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Handles section break nodes.
/// Each section break terminates the preceding section.
/// </summary>
public static class SectionBreakHandler
{
    // A4 page dimensions in twips (1 inch = 1440 twips)
    // Short side: 210mm = 8.268in = 11906 twips
    // Long side: 297mm = 11.693in = 16838 twips
    private const uint A4ShortSideTwips = 11906;
    private const uint A4LongSideTwips = 16838;

    /// <summary>
    /// The section break's own paragraph closes the section before it. Word keeps a section's
    /// settings in that section's last paragraph, so the closing paragraph gets the setup of the
    /// section that is ending.
    /// </summary>
    public static void Handle(TipTapNode node, ConversionContext context)
    {
        if (context.HasTemplate)
        {
            // Template mode: terminate the current section with a paragraph carrying its properties,
            // then advance to the next template section for subsequent body content.
            var currentSection = context.CurrentTemplateSection;
            var currentOrientation = currentSection?.DefaultOrientation ?? "portrait";

            var sectPr = CreateSectionProperties(currentOrientation, currentSection);
            var paragraph = new Paragraph(new ParagraphProperties(sectPr));
            context.Body.AppendChild(paragraph);

            // Now advance to the next template section for subsequent body content
            context.AdvanceTemplateSection();
            context.CurrentSectionOrientation = context.CurrentTemplateSection?.DefaultOrientation ?? "portrait";
        }
        else
        {
            // Empty mode: use orientation from attrs
            var sectPr = CreateSectionProperties(context.CurrentSectionOrientation, null);
            var paragraph = new Paragraph(new ParagraphProperties(sectPr));
            context.Body.AppendChild(paragraph);

            // The node's orientation applies to the section that starts after this break, not to
            // the one just closed.
            var newOrientation = ReadOrientation(node);
            context.CurrentSectionOrientation = newOrientation;
        }

        context.HasSectionBreaks = true;
    }

    /// <summary>
    /// Creates SectionProperties with correct page dimensions and orientation.
    /// PageSize is set to A4 in the correct orientation.
    /// For portrait: Width=11906 (short), Height=16838 (long).
    /// For landscape: Width=16838 (long), Height=11906 (short).
    /// </summary>
    public static SectionProperties CreateSectionProperties(string orientation, TemplatePageSetup? pageSetup)
    {
        // Anything but "landscape" in any letter case counts as portrait, null included.
        var isLandscape = string.Equals(orientation, "landscape", StringComparison.OrdinalIgnoreCase);
        var (shortSide, longSide) = PageDimensions(pageSetup);

        var sectPr = new SectionProperties();

        // Add header/footer references
        foreach (var header in pageSetup?.Headers ?? Array.Empty<HeaderFooterRef>())
        {
            sectPr.AppendChild(new HeaderReference
            {
                Type = header.Type,
                Id = header.RelationshipId
            });
        }

        foreach (var footer in pageSetup?.Footers ?? Array.Empty<HeaderFooterRef>())
        {
            sectPr.AppendChild(new FooterReference
            {
                Type = footer.Type,
                Id = footer.RelationshipId
            });
        }

        sectPr.AppendChild(new PageSize
        {
            Width = isLandscape ? longSide : shortSide,
            Height = isLandscape ? shortSide : longSide,
            Orient = isLandscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait
        });
        sectPr.AppendChild(CreateMargin(pageSetup));

        // With titlePg set, the first page uses the "first" header and footer references.
        if (pageSetup?.DifferentFirstPage == true)
            sectPr.AppendChild(new TitlePage());

        return sectPr;
    }

    /// <summary>
    /// Returns (shortSide, longSide) in twips.
    /// Uses template page dimensions if available, otherwise A4 defaults.
    /// </summary>
    private static (uint ShortSide, uint LongSide) PageDimensions(TemplatePageSetup? pageSetup)
    {
        // Both sides are needed, or A4 is used. Sorting lets a template saved in either
        // orientation be reoriented. For example, 16838×11906 becomes (11906, 16838).
        if (pageSetup?.PageWidth is { } w && pageSetup.PageHeight is { } h)
        {
            var smaller = Math.Min(w, h);
            var larger = Math.Max(w, h);
            return (smaller, larger);
        }

        return (A4ShortSideTwips, A4LongSideTwips);
    }

    /// <summary>
    /// Creates a PageMargin element — cloned from template if available, otherwise defaults.
    /// </summary>
    private static PageMargin CreateMargin(TemplatePageSetup? pageSetup)
    {
        // An element can have only one parent, so each section gets its own copy of the template
        // margin.
        if (pageSetup?.Margin is { } template)
            return (PageMargin)template.CloneNode(deep: true);

        // These are in twips: 1134 = 20 mm, 850 ≈ 15 mm, 1701 = 30 mm.
        return new PageMargin
        {
            Top = 1134,
            Right = 850,
            Bottom = 1134,
            Left = 1701
        };
    }

    private static string ReadOrientation(TipTapNode node)
    {
        if (node.Attrs != null && node.Attrs.TryGetValue("orientation", out var val) &&
            val.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return val.GetString() ?? "portrait";
        }
        return "portrait";
    }
}
