namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Mark-типы TipTap (типы <c>marks[]</c> в JSON), не NodeType — отличие bold/italic/textStyle/highlight/link может пригодиться на этапе блоков.
/// </summary>
public static class TipTapMarkTypes
{
    /// <summary>
    /// Values must match TipTap JSON mark type names exactly, including the camelCase textStyle.
    /// </summary>
    public const string Bold = "bold";
    public const string Italic = "italic";

    /// <summary>
    /// Подчёркивание (TipTap <c>underline</c>).
    /// </summary>
    public const string Underline = "underline";

    /// <summary>Перечёркивание (TipTap <c>strike</c>).</summary>
    public const string Strike = "strike";

    public const string TextStyle = "textStyle";
    public const string Highlight = "highlight";
    /// <summary>
    /// Link is a mark on text, not a node.
    /// </summary>
    public const string Link = "link";
}
