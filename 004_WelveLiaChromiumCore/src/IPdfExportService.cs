using WelveLia.ChromiumCore.Models;
using PdfSharp.Pdf;

namespace WelveLia.ChromiumCore;

/// <summary>Builds a multi-page PDF document from rendered map images.</summary>
public interface IPdfExportService
{
    /// <summary>
    /// Creates a PDF where each entry becomes one or more pages, scaled to fit A4 portrait/landscape.
    /// When <paramref name="withToc"/> is true, a table of contents is prepended.
    /// </summary>
    byte[] Build(IReadOnlyList<PdfMapEntry> maps, bool withToc = false,
        PdfExportPageSettings? pageSettings = null);
}
