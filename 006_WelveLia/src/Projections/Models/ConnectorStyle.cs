/*
 * Init-only style settings for a connector's colour, label font and label placement.
 */
namespace WelveLia.Projections.Models
{
    public record ConnectorStyle
    {
        /// <summary>
        /// Kept as a plain string, and no colour format is checked here.
        /// </summary>
        public string Color { get; init; }
        public int FontSize { get; init; }
        public bool FontBold { get; init; }
        public bool FontItalic { get; init; }
        public bool FontUnderline { get; init; }
        public bool FontStrikethrough { get; init; }
        public double LabelPosition { get; init; }
    }
}
