/*
 * Reads a Word template from bytes and copies its style part, its even-and-odd-headers setting and
 * its header and footer parts into a target main document part. It then returns one page-setup
 * record per section of the template. ApplyTemplate copies styles and settings first and then
 * walks every SectionProperties element in the template body. The header and footer id maps are
 * shared across all sections, so each template part is added to the target once.
 * IsValidWordDocument is a separate check that byte input opens as a package and has a body.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Applies styles, page setup and header/footer parts from a Word template document to a target document.
/// </summary>
public static partial class StyleFileIntegrator
{
    /// <summary>
    /// Returns false instead of throwing for null, empty, unreadable or body-less input, but only
    /// for the four listed exception types; any other exception propagates.
    /// </summary>
    public static bool IsValidWordDocument(byte[] fileBytes)
    {
        if (fileBytes is null || fileBytes.Length == 0)
            return false;

        try
        {
            using var stream = new MemoryStream(fileBytes);
            using var document = WordprocessingDocument.Open(stream, false);
            return document.MainDocumentPart?.Document?.Body is not null;
        }
        catch (Exception exception) when (
            exception is OpenXmlPackageException or InvalidDataException or FileFormatException or ArgumentException)
        {
            return false;
        }
    }

    public static IReadOnlyList<TemplatePageSetup>? ApplyTemplate(
        MainDocumentPart mainPart,
        byte[] styleFileBytes)
    {
        // The bytes are opened without the checks IsValidWordDocument performs, so invalid input
        // surfaces as an exception from the stream constructor or from Open.
        using var sourceStream = new MemoryStream(styleFileBytes);
        using var sourceDocument = WordprocessingDocument.Open(sourceStream, false);

        var sourceMain = sourceDocument.MainDocumentPart;
        if (sourceMain is null)
            return null;

        // Styles and settings are written before the section check, so they still reach the target
        // when null is returned below.
        CopyStyles(sourceMain, mainPart);
        CopyEvenAndOddHeadersSetting(sourceMain, mainPart);

        var sectionProperties = sourceMain.Document?.Body?
            .Descendants<SectionProperties>()
            .ToList();
        // Null covers both a missing body and a body with no sections.
        if (sectionProperties is not { Count: > 0 })
            return null;

        // Both maps are keyed by template relationship id and kept for the whole loop; two
        // sections that both reference rId7 receive the same target id.
        var copiedHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
        var copiedFooters = new Dictionary<string, string>(StringComparer.Ordinal);
        var result = new List<TemplatePageSetup>(sectionProperties.Count);

        foreach (var sectionProperty in sectionProperties)
        {
            var pageSize = sectionProperty.GetFirstChild<PageSize>();
            var pageMargin = sectionProperty.GetFirstChild<PageMargin>();
            // The margin is deep-cloned because the template document is disposed on return. Any
            // PageSize that is not explicitly landscape, including a missing one, yields
            // "portrait". Width and height stay null when absent.
            result.Add(new TemplatePageSetup(
                (PageMargin?)pageMargin?.CloneNode(true),
                pageSize?.Orient?.Value == PageOrientationValues.Landscape
                    ? "landscape"
                    : "portrait",
                pageSize?.Width?.Value,
                pageSize?.Height?.Value,
                sectionProperty.GetFirstChild<TitlePage>() is not null,
                CopyReferences<HeaderReference, HeaderPart>(
                    sectionProperty,
                    sourceMain,
                    mainPart,
                    copiedHeaders,
                    reference => reference.Type?.Value,
                    reference => reference.Id?.Value),
                CopyReferences<FooterReference, FooterPart>(
                    sectionProperty,
                    sourceMain,
                    mainPart,
                    copiedFooters,
                    reference => reference.Type?.Value,
                    reference => reference.Id?.Value)));
        }

        return result;
    }

    private static void CopyStyles(MainDocumentPart sourceMain, MainDocumentPart mainPart)
    {
        var sourceStyles = sourceMain.StyleDefinitionsPart;
        if (sourceStyles is null)
            return;

        var styles = mainPart.StyleDefinitionsPart ?? mainPart.AddNewPart<StyleDefinitionsPart>();
        using var stream = sourceStyles.GetStream();
        // FeedData replaces the target style part's whole content with the template's styles
        // rather than merging them.
        styles.FeedData(stream);
    }

    private static void CopyEvenAndOddHeadersSetting(
        MainDocumentPart sourceMain,
        MainDocumentPart mainPart)
    {
        var sourceSettings = sourceMain.DocumentSettingsPart?.Settings;
        // Only the presence of the element is tested.
        if (sourceSettings?.Elements<EvenAndOddHeaders>().Any() != true)
            return;

        var settingsPart = mainPart.DocumentSettingsPart ?? mainPart.AddNewPart<DocumentSettingsPart>();
        settingsPart.Settings ??= new Settings();
        // This avoids adding a second element when the target already has one.
        if (!settingsPart.Settings.Elements<EvenAndOddHeaders>().Any())
            settingsPart.Settings.AddChild(new EvenAndOddHeaders());
        settingsPart.Settings.Save();
    }

    /// <summary>
    /// Copies the header or footer parts the section's references name into the target (AddPart
    /// clones a part of another package with its own parts), once per source id, and returns the
    /// references with the target's ids.
    /// </summary>
    private static IReadOnlyList<HeaderFooterRef> CopyReferences<TRef, TPart>(
        SectionProperties sectionProperty,
        MainDocumentPart sourceMain,
        MainDocumentPart mainPart,
        Dictionary<string, string> copied,
        Func<TRef, HeaderFooterValues?> type,
        Func<TRef, string?> id)
        where TRef : OpenXmlElement
        where TPart : OpenXmlPart
    {
        var result = new List<HeaderFooterRef>();
        foreach (var reference in sectionProperty.Elements<TRef>())
        {
            // References with no id, or whose part is not a TPart, are skipped silently.
            if (id(reference) is not { } sourceId || sourceMain.GetPartById(sourceId) is not TPart part)
                continue;
            if (!copied.TryGetValue(sourceId, out var targetId))
                copied[sourceId] = targetId = mainPart.GetIdOfPart(mainPart.AddPart(part));
            // A reference with no type attribute is treated as the default header or footer.
            result.Add(new HeaderFooterRef(type(reference) ?? HeaderFooterValues.Default, targetId));
        }
        return result;
    }
}
