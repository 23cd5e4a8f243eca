/*
 * Extension methods that build a Word document through NPOI's XWPF model. Each creating call
 * appends a new paragraph, table or image to the document body, so content appears in call order.
 * AddTable writes a DataTable as a grid with a bold header row, then hands border setup to
 * SetTableBorders. The lower-level helpers return the paragraph or run they create so that callers
 * can keep formatting it, and SetMark attaches an existing paragraph to a numbering definition.
 */
using System.Data;
using System.IO;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.UserModel;

namespace WelveLia.Export.Word;

public static class NPOIHelper
{
    /// <summary>
    /// A styleId of 1 gives a bold 14-point run, and any other value, including null, gives a
    /// regular 12-point run. In both cases the paragraph uses the style named "Heading 2" and
    /// justified alignment.
    /// </summary>
    public static void AddSection(this XWPFDocument doc, string text, int? styleId = null)
    {
        XWPFParagraph paragraph = doc.CreateParagraph();
        paragraph.Style = "Heading 2";
        paragraph.Alignment = ParagraphAlignment.BOTH;

        XWPFRun run = paragraph.CreateRun();
        run.FontSize = styleId == 1 ? 14 : 12;
        run.IsBold = styleId == 1;
        run.SetText(text);
    }

    public static void AddText(this XWPFDocument doc, string text, bool isBold = false, bool isMark = false)
    {
        XWPFParagraph paragraph = doc.CreateParagraph();

        // Mark mode prefixes an em dash and a space, giving a dash-style item without Word
        // numbering.
        if (isMark)
        {
            text = "— " + text;
        }
        paragraph.Alignment = ParagraphAlignment.BOTH;
        XWPFRun run = paragraph.CreateRun();
        run.FontSize = 12;
        run.IsBold = isBold;
        run.SetText(text);
    }

    /// <summary>
    /// Links the paragraph to numbering instance 1 at level 0. The document needs a numbering
    /// definition with that id for a marker to appear.
    /// </summary>
    public static void SetMark (this XWPFParagraph paragraph)
    {
        CT_P cTP = paragraph.GetCTP();
        // Existing paragraph properties are reused rather than replaced, so the paragraph's other
        // formatting is kept.
        CT_PPr pPr = cTP.IsSetPPr() ? cTP.pPr : cTP.AddNewPPr();
        CT_NumPr numPr = pPr.AddNewNumPr();
        numPr.numId = new CT_DecimalNumber();
        CT_DecimalNumber ilvl = numPr.AddNewIlvl();
        ilvl.val = "0";
        CT_DecimalNumber numId = numPr.AddNewNumId();
        numId.val = "1";
    }

    public static void AddTable(this XWPFDocument doc, DataTable table)
    {
        // One extra row is created for the column headers, so DataTable row i is written to table
        // row i + 1.
        XWPFTable xwpfTable = doc.CreateTable(table.Rows.Count + 1, table.Columns.Count);
        xwpfTable.SetColumnWidth(0, 500); // ширина первого столбца

        int colCount = table.Columns.Count;
        for (int i = 0; i < colCount; i++)
            xwpfTable.GetRow(0).GetCell(i).SetVerticalAlignment(XWPFTableCell.XWPFVertAlign.CENTER);

        XWPFTableRow headerRow = xwpfTable.GetRow(0);
        for (int i = 0; i < colCount; i++)
        {
            XWPFTableCell cell = headerRow.GetCell(i);
            // Each header name goes into its own bold run, inside a paragraph added to the cell.
            XWPFParagraph paragraph = cell.AddParagraph();
            XWPFRun run = paragraph.CreateRun();
            run.IsBold = true;

            run.SetText(table.Columns[i].ColumnName);
        }

        for (int i = 0; i < table.Rows.Count; i++)
        {
            XWPFTableRow row = xwpfTable.GetRow(i + 1);
            for (int j = 0; j < table.Columns.Count; j++)
            {
                XWPFTableCell cell = row.GetCell(j);
                // Each value is rendered with ToString, so a DBNull value becomes an empty string.
                cell.SetText(table.Rows[i][j].ToString());
            }
        }

        // Borders are applied after every row is filled, so header and data cells get the same
        // lines.
        xwpfTable.SetTableBorders();
    }

    public static void AddImage(this XWPFDocument doc, byte[] data, int width = 500, int height = 300)
    {
        XWPFParagraph paragraph = doc.CreateParagraph();
        paragraph.Alignment = ParagraphAlignment.CENTER;
        XWPFRun run = paragraph.CreateRun();

        using MemoryStream ms = new MemoryStream(data);
        // Sizes are converted from pixels to EMUs at 9525 per pixel (914400 per inch at 96 DPI),
        // so the default 500 x 300 becomes 4762500 x 2857500. The picture data is declared as PNG.
        run.AddPicture(ms, (int)NPOI.XWPF.UserModel.PictureType.PNG, "image", width * 9525, height * 9525);        
    }

    /// <summary>
    /// Appends a section-properties element to the body that sets landscape page size, one-inch
    /// margins and a page border drawn behind the text on all pages.
    /// </summary>
    private static void SetNewOrientationPage (XWPFDocument doc)
    {
        // Альбомная ориентация
        CT_SectPr sectPr = doc.Document.body.AddNewSectPr();
        sectPr.pgSz = new CT_PageSz();
        sectPr.pgSz.w = 16838; // 11.7 дюйма в твипах
        sectPr.pgSz.h = 11906; // 8.27 дюйма в твипах
        sectPr.pgSz.orient = ST_PageOrientation.landscape;

        // Границы страницы
        sectPr.pgMar = new CT_PageMar();
        sectPr.pgMar.left = 1440; // 1 дюйм = 1440 twips
        sectPr.pgMar.right = 1440;
        sectPr.pgMar.top = 1440;
        sectPr.pgMar.bottom = 1440;

        // Рамка вокруг страницы
        sectPr.pgBorders = new CT_PageBorders();
        sectPr.pgBorders.display = ST_PageBorderDisplay.allPages;
        sectPr.pgBorders.zOrder = ST_PageBorderZOrder.back; // задний план
    }

    public static void SetStyle(this XWPFDocument doc)
    {
    }

    public static void SetTableBorders(this XWPFTable table)
    {
        // Every cell in every row gets a single-line border on all four edges. The sz value is in
        // eighths of a point, so 12 gives 1.5 pt.
        foreach (XWPFTableRow row in table.Rows)
        {
            foreach (XWPFTableCell cell in row.GetTableCells())
            {

                CT_Tc ctTc = cell.GetCTTc();
                // Existing cell properties and border containers are reused, so other cell
                // formatting survives and only the four edge borders are overwritten.
                CT_TcPr tcPr = ctTc.tcPr ?? ctTc.AddNewTcPr();
                CT_TcBorders borders = tcPr.tcBorders ?? tcPr.AddNewTcBorders();


                // Видимые линии
                CT_Border border = new()
                {
                    val = ST_Border.single,
                    sz = 12,
                    space = 0,
                    color = "auto"
                };
                borders.left = border;
                borders.top = border;
                borders.right = border;
                borders.bottom = border;
            }
        }
    }

    /// <summary>
    /// Returns the new paragraph so that callers can add runs with AddAndReturnText. Alignment
    /// defaults to justified.
    /// </summary>
    public static XWPFParagraph CreateAndReturnParagraph(this XWPFDocument document, ParagraphAlignment alignment = ParagraphAlignment.BOTH)
    {
        XWPFParagraph paragraph = document.CreateParagraph();
        paragraph.Alignment = alignment;
        return paragraph;

    }

    /// <summary>
    /// Appends one formatted run to the paragraph and returns it for further changes. With the
    /// defaults, the run is 14-point, not bold, italic or underlined, has an empty font family and
    /// no extra character spacing.
    /// </summary>
    public static XWPFRun AddAndReturnText(this XWPFParagraph paragraph, string text, int fontSize = 14, bool isBold = false, bool isItalic = false, string fontFamily = "", int charSpacing = 0, UnderlinePatterns underline = UnderlinePatterns.None) 
    {
        XWPFRun run;
        run = paragraph.CreateRun();
        run.FontSize = fontSize;
        run.IsBold = isBold;
        run.FontFamily = fontFamily;
        run.CharacterSpacing = charSpacing;
        run.Underline = underline;
        run.IsItalic = isItalic;
        run.SetText(text);

        return run;

    }
}
