/*
 * Inserts a table-of-contents content control holding a Word TOC field. Until the field is
 * updated, it shows only localized placeholder text, so field updating on open is switched on and
 * Word builds the real entries.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Обработчик блока «Оглавление».
/// </summary>
public static class TableOfContentsHandler
{
    public static void Handle(ConversionContext context)
    {
        // Sets up the TOC styles and the settings flag before the block is appended.
        DefaultStylesProvider.EnsureTableOfContentsStyles(context.MainPart);
        EnableUpdateFieldsOnOpen(context.MainPart);

        var block = new SdtBlock(
            new SdtProperties(
                new SdtAlias { Val = "Оглавление" },
                new Tag { Val = "TOC" }),
            new SdtContentBlock(
                new Paragraph(
                    new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                    new Run(new FieldCode(" TOC \\o \"1-4\" \\h \\z \\u ") { Space = SpaceProcessingModeValues.Preserve }),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                    new Run(new Text(context.Localized.TableOfContentsPlaceholder) { Space = SpaceProcessingModeValues.Preserve }),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.End }))));

        context.CurrentContainer.AppendChild(block);
    }

    /// <summary>
    /// Включает обновление полей (в том числе оглавления) при открытии документа в Word.
    /// </summary>
    private static void EnableUpdateFieldsOnOpen(MainDocumentPart mainPart)
    {
        // A settings part and Settings root are created if absent.
        var settingsPart = mainPart.DocumentSettingsPart ?? mainPart.AddNewPart<DocumentSettingsPart>();
        var settings = settingsPart.Settings ??= new Settings();
        // The check keeps repeated TOC blocks from adding duplicate elements.
        if (!settings.Elements<UpdateFieldsOnOpen>().Any())
        {
            settings.AppendChild(new UpdateFieldsOnOpen { Val = true });
        }

        // Save writes the modified settings back into their part.
        settings.Save();
    }
}
