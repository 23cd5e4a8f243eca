/*
 * Holds PDF page size and image DPI in points, with unit conversions, and one map's labels and
 * image bytes for export.
 */
namespace WelveLia.ChromiumCore.Models;

public sealed record PdfExportPageSettings
{
    public double WidthPt { get; init; } = CmToPt(29.7);

    public double HeightPt { get; init; } = CmToPt(21);

    public int ImageDpi { get; init; } = 300;

    public static PdfExportPageSettings Default { get; } = new();

    public static double CmToPt(double cm) => cm * 28.3465;

    /// <summary>
    /// At 300 dpi, 300 px gives 72 pt; a dpi of zero or less returns px unchanged.
    /// </summary>
    public static double PxToPt(double px, int dpi) =>
        dpi <= 0 ? px : px * 72.0 / dpi;
}

public sealed record PdfMapEntry(
    Guid MapId,
    string? ProcessNumber,
    string? Title,
    string? VersionLabel,
    byte[] ImageBytes);
