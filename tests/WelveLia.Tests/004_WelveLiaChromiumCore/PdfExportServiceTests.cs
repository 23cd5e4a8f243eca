using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using WelveLia.ChromiumCore;
using WelveLia.ChromiumCore.Models;
using Xunit;

namespace WelveLia.Tests.ChromiumCore;

public class PdfExportServiceTests
{
    private static byte[] Png(int w, int h)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(SKColors.SteelBlue);
        using var img = SKImage.FromBitmap(bmp);
        return img.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static PdfMapEntry Map(int i, byte[] img) => new(Guid.NewGuid(), $"{i}", $"Map {i}", "v1", img);

    private static PdfDocument Read(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    [Fact]
    public void Build_WithToc_PutsTocPageBeforeMapPagesAndLinksEachMap()
    {
        var maps = new[] { Map(1, Png(400, 200)), Map(2, Png(150, 300)), Map(3, Png(64, 64)) };

        var doc = Read(new PdfExportService().Build(maps, withToc: true));

        Assert.Equal(4, doc.PageCount);
        Assert.Equal(3, doc.Pages[0].Annotations.Count);
        // The last link leads to the last map's page (1 TOC page + 3 maps).
        var dest = doc.Pages[0].Annotations[2].Elements.GetArray("/Dest")!;
        Assert.Same(doc.Pages[3].Reference, dest.Elements[0]);
    }

    [Fact]
    public void Build_ManyMaps_TocRunsOverPagesWithEveryMapLinked()
    {
        // Default page is 21 cm high: 24 lines fit under the title on page 1, 26 on the next.
        var img = Png(10, 10);
        var maps = Enumerable.Range(1, 40).Select(i => Map(i, img)).ToList();

        var doc = Read(new PdfExportService().Build(maps, withToc: true));

        Assert.Equal(42, doc.PageCount);
        Assert.Equal(24, doc.Pages[0].Annotations.Count);
        Assert.Equal(16, doc.Pages[1].Annotations.Count);
    }

    [Fact]
    public void Build_SingleMap_HasNoToc()
    {
        var doc = Read(new PdfExportService().Build([Map(1, Png(20, 10))], withToc: true));

        Assert.Equal(1, doc.PageCount);
        Assert.Equal(0, doc.Pages[0].Annotations.Count);
    }

    [Fact]
    public void Build_UndecodableImage_Throws() =>
        Assert.Throws<InvalidOperationException>(() =>
            new PdfExportService().Build([Map(1, [1, 2, 3, 4])]));
}
