/*
 * Tells a missing browser apart from a render error when a map image cannot be produced.
 */
namespace WelveLia.Export.TipTapToDocx;

public enum MapImageFailureReason
{
    BrowserUnavailable,
    RenderError
}
