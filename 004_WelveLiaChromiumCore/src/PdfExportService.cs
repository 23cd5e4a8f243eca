/*
 * Assembles a PDF with one page per map image, each titled and scaled to fit. It can put contents
 * pages in front whose entries link to the map pages. Build first adds blank contents pages,
 * counted by CalcTocPageCount, then appends the map pages. Only then does it draw the contents,
 * because the entry page numbers depend on how many contents pages come first. Fonts come from
 * SystemFontResolver unless PdfSharp already has a resolver set.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using WelveLia.ChromiumCore.Models;
using SkiaSharp;

namespace WelveLia.ChromiumCore;

public sealed class PdfExportService : IPdfExportService
{
    /// <summary>
    /// One centimetre in points.
    /// </summary>
    private const double MARGIN = 28.35;
    private const double TITLE_HEIGHT = 24;
    private const double TITLE_GAP = 6;
    private const double TOC_LINE_HEIGHT = 20;
    private const double TOC_TITLE_HEIGHT = 36;

    public PdfExportService()
    {
        // The resolver is global to PdfSharp, so one that is already installed is kept.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    public byte[] Build(IReadOnlyList<PdfMapEntry> maps,
        bool withToc = false,
        PdfExportPageSettings? pageSettings = null)
    {
        pageSettings ??= PdfExportPageSettings.Default;

        using var doc = new PdfDocument();
        doc.Info.Title = maps.Count == 1 ? maps[0].Title : "Process Maps";

        // A contents section is built only on request and only for two or more maps.
        var tocPageCount = withToc && maps.Count > 1
            ? CalcTocPageCount(maps.Count, pageSettings.HeightPt)
            : 0;

        for (var i = 0; i < tocPageCount; i++)
        {
            var p = doc.AddPage();
            p.Width = XUnit.FromPoint(pageSettings.WidthPt);
            p.Height = XUnit.FromPoint(pageSettings.HeightPt);
        }

        // PDF page numbers start at 1, so with two contents pages the first map is page 3.
        var firstMapPageNo = tocPageCount + 1;

        foreach (var entry in maps)
            AddMapPage(doc, entry, pageSettings);

        if (tocPageCount > 0)
            FillTocPages(doc, maps, tocPageCount, firstMapPageNo);
        {
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// For an 841.89 pt page the content height is 785.19, so 37 entries fit on the first page and
    /// 39 on each later page; 100 maps need 1 + ceil(63/39) = 3 pages.
    /// </summary>
    private static int CalcTocPageCount(int mapCount, double pageHeightPt)
    {
        var contentH = pageHeightPt - MARGIN * 2;
        var firstPerPage = (int)Math.Floor((contentH - TOC_TITLE_HEIGHT - 8) / TOC_LINE_HEIGHT);
        if (mapCount <= firstPerPage)
            return 1;
        var restPerPage = (int)Math.Floor(contentH / TOC_LINE_HEIGHT);
        return 1 + (int)Math.Ceiling((double)(mapCount - firstPerPage) / restPerPage);
    }

    private static void AddMapPage(PdfDocument doc, PdfMapEntry entry, PdfExportPageSettings settings)
    {
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(settings.WidthPt);
        page.Height = XUnit.FromPoint(settings.HeightPt);

        double pw = page.Width.Point, ph = page.Height.Point;
        using var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Arial", 13, XFontStyleEx.Bold);
        gfx.DrawString(
            MapLabel(entry),
            titleFont, XBrushes.Black,
            new XRect(MARGIN, MARGIN, pw - MARGIN * 2, TITLE_HEIGHT),
            XStringFormats.TopLeft);

        var imageBytes = entry.ImageBytes;
        // Missing or empty image bytes leave a page with only its title, so page numbers still
        // match the contents.
        if (imageBytes is not { Length: > 0 }) return;

        var imgTop = MARGIN + TITLE_HEIGHT + TITLE_GAP;
        var availW = pw - MARGIN * 2;
        var availH = ph - imgTop - MARGIN;

        // Reads only the image header for its pixel size; data SkiaSharp cannot read reports a
        // zero size and throws.
        var info = SKBitmap.DecodeBounds(entry.ImageBytes);
        if (info.Width <= 0 || info.Height <= 0)
            throw new InvalidOperationException("Не удалось определить размеры изображения карты для вставки в PDF");

        // Uniform fit, then centring: a 2000x1000 image in a 538x500 pt area scales by min(0.269,
        // 0.5) to 538x269 pt.
        var scale = Math.Min(availW / info.Width, availH / info.Height);
        var drawW = info.Width * scale;
        var drawH = info.Height * scale;

        using var imgStream = new MemoryStream(entry.ImageBytes);
        using var img = XImage.FromStream(imgStream);
        var drawX = MARGIN + (availW - drawW) / 2;
        var drawY = imgTop + (availH - drawH) / 2;
        gfx.DrawImage(img, drawX, drawY, drawW, drawH);
    }

    private static void FillTocPages(PdfDocument doc,
        IReadOnlyList<PdfMapEntry> maps,
        int tocPageCount,
        int firstMapPageNo)
    {
        var titleFont = new XFont("Arial", 18, XFontStyleEx.Bold);
        var linkFont = new XFont("Arial", 11, XFontStyleEx.Underline);
        var pnoFont = new XFont("Arial", 11, XFontStyleEx.Regular);
        var right = new XStringFormat { Alignment = XStringAlignment.Far, LineAlignment = XLineAlignment.Near };

        var mapIndex = 0;

        for (var tocIdx = 0; tocIdx < tocPageCount; tocIdx++)
        {
            var page = doc.Pages[tocIdx];
            double pw = page.Width.Point, ph = page.Height.Point;
            using var gfx = XGraphics.FromPdfPage(page);

            double y;

            if (tocIdx == 0)
            {
                gfx.DrawString("Содержание", titleFont, XBrushes.Black,
                    new XRect(MARGIN, MARGIN, pw - MARGIN * 2, TOC_TITLE_HEIGHT),
                    XStringFormats.TopLeft);
                y = MARGIN + TOC_TITLE_HEIGHT + 8;
            }
            else
            {
                y = MARGIN;
            }

            // mapIndex carries over between pages; a page takes lines while one more fits above
            // the bottom margin, matching the counts in CalcTocPageCount.
            while (mapIndex < maps.Count && y + TOC_LINE_HEIGHT <= ph - MARGIN)
            {
                var label = MapLabel(maps[mapIndex]);
                var pageNo = firstMapPageNo + mapIndex;

                // The label stops short of a right column, TOC_TITLE_HEIGHT points wide, that
                // holds the right-aligned page number.
                gfx.DrawString(label, linkFont, XBrushes.Blue,
                    new XRect(MARGIN, y, pw - MARGIN * 2 - TOC_TITLE_HEIGHT, TOC_LINE_HEIGHT),
                    XStringFormats.TopLeft);

                gfx.DrawString(pageNo.ToString(), pnoFont, XBrushes.Black,
                    new XRect(pw - MARGIN - TOC_TITLE_HEIGHT, y, TOC_TITLE_HEIGHT, TOC_LINE_HEIGHT),
                    right);

                // PDF annotation rectangles measure y from the bottom, so the drawn top edge y
                // becomes ph - y.
                var linkRect = new PdfRectangle(
                    new XPoint(MARGIN, ph - y - TOC_LINE_HEIGHT),
                    new XPoint(pw - MARGIN - TOC_TITLE_HEIGHT, ph - y));
                page.Annotations.Add(PdfLinkAnnotation.CreateDocumentLink(linkRect, pageNo));

                y += TOC_LINE_HEIGHT;
                mapIndex++;
            }
        }
    }

    /// <summary>
    /// Number 3, title Sales and version v2 give "3. Sales (v2)"; an empty number or version drops
    /// its part.
    /// </summary>
    private static string MapLabel(PdfMapEntry entry)
    {
        var label = string.IsNullOrEmpty(entry.ProcessNumber)
            ? entry.Title
            : entry.ProcessNumber + ". " + entry.Title;
        return string.IsNullOrEmpty(entry.VersionLabel)
            ? label
            : label + " (" + entry.VersionLabel + ")";
    }
}
