/*
 * Lowercase page orientation strings, portrait and landscape, used by the DOCX export.
 */
namespace WelveLia.Export.TipTapToDocx;

public static class Orientations
{
    public const string Portrait = "portrait";
    public const string Landscape = "landscape";
}
