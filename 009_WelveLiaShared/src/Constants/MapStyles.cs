/*
 * Default styling values for map elements: a z-index for group elements, default text, fill and
 * border colors and font flags for nodes, and the callout element type name.
 */
namespace WelveLia.Shared.Constants
{
    public static class MapStyles
    {
        public static class GroupElements
        {
            /// <summary>
            /// Negative, so group elements stack below siblings whose z-index is higher.
            /// </summary>
            public const int DEFAULT_ZINDEX = -1000;
        }

        public static class NodeDefaultStyles
        {
            /// <summary>
            /// This text matches DesignColorTokens.FG.Gray.Primary, and FILL_COLOR matches
            /// BG.Accent, but each is a separate literal; changing a token there does not change
            /// these defaults.
            /// </summary>
            public const string TEXT_COLOR = "var(--fg-gray-primary)";

            public const string FILL_COLOR = "var(--bg-accent)";

            public const bool BORDER_DASHED = false;

            public const string BORDER_COLOR = "var(--fg-gray-primary)";

            public const int FONT_SIZE = 14;

            public const bool FONT_BOLD = false;

            public const bool FONT_ITALIC = false;

            public const bool FONT_UNDERLINE = false;

            public const bool FONT_STRIKETHROUGH = false;

        }

        public static class ElementTypes
        {
            public const string Callout = "callout";
        }
    }
}
