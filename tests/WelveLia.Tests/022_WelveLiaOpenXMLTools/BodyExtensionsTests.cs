using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.OpenXMLTools.Extensions;
using Xunit;

namespace WelveLia.Tests.OpenXMLTools;

public class BodyExtensionsTests
{
    private static Paragraph Para(params string[] runs) => new(runs.Select(t => new Run(new Text(t))));

    private static TableRow Row(params string[] cells) => new(cells.Select(c => new TableCell(Para(c))));

    [Fact]
    public void ReplaceTextAndFillTableCell_InSmallDocx()
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                Para("Process: НазваниеПроцесса."),
                new Table(Row("Name", "ИмяЯчейки"))));
        }

        using (var doc = WordprocessingDocument.Open(ms, true))
        {
            var body = doc.MainDocumentPart!.Document.Body!;
            body.ReplaceText("НазваниеПроцесса", "Order intake");
            body.Descendants<TableRow>().First().FillTableCell("ИмяЯчейки", "Anna");
        }

        using (var doc = WordprocessingDocument.Open(ms, false))
        {
            var body = doc.MainDocumentPart!.Document.Body!;
            Assert.Equal("Process: Order intake.", body.Elements<Paragraph>().First().InnerText);
            Assert.Equal(["Name", "Anna"], body.Descendants<TableCell>().Select(c => c.InnerText));
        }
    }

    [Fact]
    public void ReplaceText_OnBody_MissesPlaceholderSplitAcrossRuns_NullRemoves()
    {
        var body = new Body(Para("A Key B"), Para("Ke", "y"));

        body.ReplaceText("Key", null);

        Assert.Equal(["A  B", "Key"], body.Elements<Paragraph>().Select(p => p.InnerText));
    }

    [Fact]
    public void ReplaceText_OnParagraph_ReplacesWholeTextIntoFirstRun()
    {
        var body = new Body(Para("x"), Para("Step: ", "ШагИнициализация", "!"));
        var p = body.FindParagraphByText("ШагИнициализация")!;

        p.ReplaceText("ШагИнициализация", "Click OK");

        Assert.Same(body.Elements<Paragraph>().Last(), p);
        Assert.Equal("Click OK", p.InnerText);
        Assert.Equal(3, p.Elements<Run>().Count());
    }

    [Fact]
    public void FillTableCell_NeedsExactPlaceholder_FillsFirstOnly()
    {
        var row = Row("P ", "xP", "P");

        row.FillTableCell("P", "v");

        Assert.Equal(["v", "xP", "P"], row.Elements<TableCell>().Select(c => c.InnerText));
    }

    [Fact]
    public void RemoveIfParentExists_DetachesOnce_IgnoresDetachedAndNull()
    {
        var p = Para("t");
        var body = new Body(p);

        p.RemoveIfParentExists();
        p.RemoveIfParentExists();
        ((OpenXmlElement)null!).RemoveIfParentExists();

        Assert.Empty(body.ChildElements);
    }

    [Fact]
    public void AddSettingUpdateFieldsOnOpen_NeedsSettingsPart()
    {
        using var doc = WordprocessingDocument.Create(new MemoryStream(), WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());

        Assert.False(main.AddSettingUpdateFieldsOnOpen().IsSuccess);

        main.AddNewPart<DocumentSettingsPart>().Settings = new Settings();
        Assert.True(main.AddSettingUpdateFieldsOnOpen().IsSuccess);
        Assert.True(main.DocumentSettingsPart!.Settings.GetFirstChild<UpdateFieldsOnOpen>()!.Val!.Value);
    }
}
