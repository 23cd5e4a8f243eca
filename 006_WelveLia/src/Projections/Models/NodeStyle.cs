/*
 * Init-only visual settings for a canvas node: text, fill and border colours, a dashed-border
 * flag, and font size with emphasis flags.
 */
namespace WelveLia.Projections.Models
{
    public record NodeStyle
    {
        /// <summary>
        /// The colour strings stay null unless an initializer sets them.
        /// </summary>
        public string TextColor { get; init; }
        public string FillColor { get; init; }
        public bool BorderDashed { get; init; }
        public string BorderColor { get; init; }
        /// <summary>
        /// FontSize is 0 when no initializer sets it.
        /// </summary>
        public int FontSize { get; init; }
        public bool FontBold { get; init; }
        public bool FontItalic { get; init; }
        public bool FontUnderline { get; init; }
        public bool FontStrikethrough { get; init; }
    }
}
