/*
 * Maps the design system's color tokens to CSS var() references, so C# code can pass a style value
 * to the rendering layer without holding any real color. Nested static classes group the tokens by
 * role: background, brand, text (FG), semantic palettes, strokes and absolutes. The class path
 * usually spells out the custom property name, so FG.Gray.Transparent.Primary yields
 * var(--fg-gray-transparent-primary). The browser resolves the actual color from whichever element
 * or ancestor defines that property, so a theme can change colors by redefining properties while
 * these strings stay fixed. Nothing here holds state or needs any call order.
 */
namespace WelveLia.Shared.Constants;

/// <summary>
/// Дизайн-токены цвета (цвета Design System).
/// </summary>
public static class DesignColorTokens
{
    /// <summary>
    /// Дизайн-токены цвета фона
    /// </summary>
    public static class BG
    {
        /// <summary>
        /// Every value is a const string, which the compiler copies into each assembly that uses
        /// it; editing one means rebuilding those consumers, or they keep the old text.
        /// </summary>
        public const string Default = "var(--bg-default)";

        /// <summary>
        /// Under standard CSS rules, if no stylesheet defines --bg-accent, a declaration using this
        /// var() with no fallback is invalid at computed-value time, and the property takes its
        /// inherited or initial value rather than any accent color.
        /// </summary>
        public const string Accent = "var(--bg-accent)";

        public const string Elevated = "var(--bg-elevated)";

        public const string Popup = "var(--bg-popup)";

        /// <summary>
        /// Multi-word member names become hyphenated segments, so AccentRoadNode gives
        /// --bg-accent-road-node and AccentNode gives --bg-accent-node.
        /// </summary>
        public const string AccentRoadNode = "var(--bg-accent-road-node)";

        public const string AccentNode = "var(--bg-accent-node)";
    }

    /// <summary>
    /// Дизайн-токены цвета основных дейсвтий
    /// </summary>
    public static class Brand
    {
        /// <summary>
        /// Brand has the same eight roles as each Semantic palette below: Primary, Secondary,
        /// Tertiary, Surface1, Surface2, Border1, Border2 and OnColor. Code that picks a role by
        /// name can therefore switch between the brand colors and a status palette by changing only
        /// the class.
        /// </summary>
        public const string Primary = "var(--brand-primary)";

        public const string Secondary = "var(--brand-secondary)";

        public const string Tertiary = "var(--brand-tertiary)";

        /// <summary>
        /// Numbered roles put a hyphen before the digit, so Surface1 becomes --brand-surface-1, not
        /// --brand-surface1; a hand-written property name must follow the same form to match.
        /// </summary>
        public const string Surface1 = "var(--brand-surface-1)";

        public const string Surface2 = "var(--brand-surface-2)";

        public const string Border1 = "var(--brand-border-1)";

        public const string Border2 = "var(--brand-border-2)";

        public const string OnColor = "var(--brand-on-color)";
    }

    /// <summary>
    /// Дизайн-токины цвета шрифта
    /// </summary>
    public static class FG
    {
        /// <summary>
        /// Gray sits one level deeper than the other groups, so its members carry both segments:
        /// FG.Gray.Secondary is var(--fg-gray-secondary).
        /// </summary>
        public static class Gray
        {
            /// <summary>
            /// Member order inside a class has no effect, because each constant is looked up by
            /// name; Quinary coming before Primary changes nothing for callers.
            /// </summary>
            public const string Quinary = "var(--fg-gray-quinary)";
            public const string Primary = "var(--fg-gray-primary)";
            public const string Secondary = "var(--fg-gray-secondary)";
            public const string Tertiary = "var(--fg-gray-tertiary)";
            public const string Quaternary = "var(--fg-gray-quaternary)";

            /// <summary>
            /// Transparent repeats four Gray roles under an extra segment. Two members named
            /// Primary now exist, FG.Gray.Primary and FG.Gray.Transparent.Primary, and code that
            /// reaches the wrong nesting level gets the other property with no compile error.
            /// </summary>
            public static class Transparent
            {
                public const string Primary = "var(--fg-gray-transparent-primary)";
                public const string Secondary = "var(--fg-gray-transparent-secondary)";
                public const string Tertiary = "var(--fg-gray-transparent-tertiary)";
                public const string Quaternary = "var(--fg-gray-transparent-quaternary)";
            }
        }
    }

    /// <summary>
    /// Дизайн-токены цвета для статусов и состояний
    /// </summary>
    public static class Semantic
    {
        /// <summary>
        /// Semantic holds fourteen palettes, each with the same eight members as Brand, so code can
        /// choose a palette class for a status and then a role within it.
        /// </summary>
        public static class Amber
        {
            public const string Primary = "var(--semantic-amber-primary)";
            public const string Secondary = "var(--semantic-amber-secondary)";
            public const string Tertiary = "var(--semantic-amber-tertiary)";
            public const string Surface1 = "var(--semantic-amber-surface-1)";
            public const string Surface2 = "var(--semantic-amber-surface-2)";
            public const string Border1 = "var(--semantic-amber-border-1)";
            public const string Border2 = "var(--semantic-amber-border-2)";
            public const string OnColor = "var(--semantic-amber-on-color)";
        }

        public static class Aquamarine
        {
            public const string Primary = "var(--semantic-aquamarine-primary)";
            public const string Secondary = "var(--semantic-aquamarine-secondary)";
            public const string Tertiary = "var(--semantic-aquamarine-tertiary)";
            public const string Surface1 = "var(--semantic-aquamarine-surface-1)";
            public const string Surface2 = "var(--semantic-aquamarine-surface-2)";
            public const string Border1 = "var(--semantic-aquamarine-border-1)";
            public const string Border2 = "var(--semantic-aquamarine-border-2)";
            public const string OnColor = "var(--semantic-aquamarine-on-color)";
        }

        public static class Blush
        {
            public const string Primary = "var(--semantic-blush-primary)";
            public const string Secondary = "var(--semantic-blush-secondary)";
            public const string Tertiary = "var(--semantic-blush-tertiary)";
            public const string Surface1 = "var(--semantic-blush-surface-1)";
            public const string Surface2 = "var(--semantic-blush-surface-2)";
            public const string Border1 = "var(--semantic-blush-border-1)";
            public const string Border2 = "var(--semantic-blush-border-2)";
            public const string OnColor = "var(--semantic-blush-on-color)";
        }

        /// <summary>
        /// Palette names split at capitals, so CornflowerBlue yields
        /// --semantic-cornflower-blue-primary through --semantic-cornflower-blue-on-color.
        /// </summary>
        public static class CornflowerBlue
        {
            public const string Primary = "var(--semantic-cornflower-blue-primary)";
            public const string Secondary = "var(--semantic-cornflower-blue-secondary)";
            public const string Tertiary = "var(--semantic-cornflower-blue-tertiary)";
            public const string Surface1 = "var(--semantic-cornflower-blue-surface-1)";
            public const string Surface2 = "var(--semantic-cornflower-blue-surface-2)";
            public const string Border1 = "var(--semantic-cornflower-blue-border-1)";
            public const string Border2 = "var(--semantic-cornflower-blue-border-2)";
            public const string OnColor = "var(--semantic-cornflower-blue-on-color)";
        }

        public static class FrostySky
        {
            public const string Primary = "var(--semantic-frosty-sky-primary)";
            public const string Secondary = "var(--semantic-frosty-sky-secondary)";
            public const string Tertiary = "var(--semantic-frosty-sky-tertiary)";
            public const string Surface1 = "var(--semantic-frosty-sky-surface-1)";
            public const string Surface2 = "var(--semantic-frosty-sky-surface-2)";
            public const string Border1 = "var(--semantic-frosty-sky-border-1)";
            public const string Border2 = "var(--semantic-frosty-sky-border-2)";
            public const string OnColor = "var(--semantic-frosty-sky-on-color)";
        }

        public static class Green
        {
            public const string Primary = "var(--semantic-green-primary)";
            public const string Secondary = "var(--semantic-green-secondary)";
            public const string Tertiary = "var(--semantic-green-tertiary)";
            public const string Surface1 = "var(--semantic-green-surface-1)";
            public const string Surface2 = "var(--semantic-green-surface-2)";
            public const string Border1 = "var(--semantic-green-border-1)";
            public const string Border2 = "var(--semantic-green-border-2)";
            public const string OnColor = "var(--semantic-green-on-color)";
        }

        /// <summary>
        /// The class name and the property segment magenta-craiola use the same spelling, so a
        /// search by either one finds the other.
        /// </summary>
        public static class MagentaCraiola
        {
            public const string Primary = "var(--semantic-magenta-craiola-primary)";
            public const string Secondary = "var(--semantic-magenta-craiola-secondary)";
            public const string Tertiary = "var(--semantic-magenta-craiola-tertiary)";
            public const string Surface1 = "var(--semantic-magenta-craiola-surface-1)";
            public const string Surface2 = "var(--semantic-magenta-craiola-surface-2)";
            public const string Border1 = "var(--semantic-magenta-craiola-border-1)";
            public const string Border2 = "var(--semantic-magenta-craiola-border-2)";
            public const string OnColor = "var(--semantic-magenta-craiola-on-color)";
        }

        public static class Orchid
        {
            public const string Primary = "var(--semantic-orchid-primary)";
            public const string Secondary = "var(--semantic-orchid-secondary)";
            public const string Tertiary = "var(--semantic-orchid-tertiary)";
            public const string Surface1 = "var(--semantic-orchid-surface-1)";
            public const string Surface2 = "var(--semantic-orchid-surface-2)";
            public const string Border1 = "var(--semantic-orchid-border-1)";
            public const string Border2 = "var(--semantic-orchid-border-2)";
            public const string OnColor = "var(--semantic-orchid-on-color)";
        }

        public static class PastelGreen
        {
            public const string Primary = "var(--semantic-pastel-green-primary)";
            public const string Secondary = "var(--semantic-pastel-green-secondary)";
            public const string Tertiary = "var(--semantic-pastel-green-tertiary)";
            public const string Surface1 = "var(--semantic-pastel-green-surface-1)";
            public const string Surface2 = "var(--semantic-pastel-green-surface-2)";
            public const string Border1 = "var(--semantic-pastel-green-border-1)";
            public const string Border2 = "var(--semantic-pastel-green-border-2)";
            public const string OnColor = "var(--semantic-pastel-green-on-color)";
        }

        /// <summary>
        /// Red and RedSand are separate palettes: --semantic-red-primary and
        /// --semantic-red-sand-primary are distinct properties even though they share a prefix.
        /// </summary>
        public static class Red
        {
            public const string Primary = "var(--semantic-red-primary)";
            public const string Secondary = "var(--semantic-red-secondary)";
            public const string Tertiary = "var(--semantic-red-tertiary)";
            public const string Surface1 = "var(--semantic-red-surface-1)";
            public const string Surface2 = "var(--semantic-red-surface-2)";
            public const string Border1 = "var(--semantic-red-border-1)";
            public const string Border2 = "var(--semantic-red-border-2)";
            public const string OnColor = "var(--semantic-red-on-color)";
        }

        public static class RedSand
        {
            public const string Primary = "var(--semantic-red-sand-primary)";
            public const string Secondary = "var(--semantic-red-sand-secondary)";
            public const string Tertiary = "var(--semantic-red-sand-tertiary)";
            public const string Surface1 = "var(--semantic-red-sand-surface-1)";
            public const string Surface2 = "var(--semantic-red-sand-surface-2)";
            public const string Border1 = "var(--semantic-red-sand-border-1)";
            public const string Border2 = "var(--semantic-red-sand-border-2)";
            public const string OnColor = "var(--semantic-red-sand-on-color)";
        }

        public static class SlateBlue
        {
            public const string Primary = "var(--semantic-state-blue-primary)";
            public const string Secondary = "var(--semantic-state-blue-secondary)";
            public const string Tertiary = "var(--semantic-state-blue-tertiary)";
            public const string Surface1 = "var(--semantic-state-blue-surface-1)";
            public const string Surface2 = "var(--semantic-state-blue-surface-2)";
            public const string Border1 = "var(--semantic-state-blue-border-1)";
            public const string Border2 = "var(--semantic-state-blue-border-2)";
            public const string OnColor = "var(--semantic-state-blue-on-color)";
        }

        public static class YellowGreen
        {
            public const string Primary = "var(--semantic-yellow-green-primary)";
            public const string Secondary = "var(--semantic-yellow-green-secondary)";
            public const string Tertiary = "var(--semantic-yellow-green-tertiary)";
            public const string Surface1 = "var(--semantic-yellow-green-surface-1)";
            public const string Surface2 = "var(--semantic-yellow-green-surface-2)";
            public const string Border1 = "var(--semantic-yellow-green-border-1)";
            public const string Border2 = "var(--semantic-yellow-green-border-2)";
            public const string OnColor = "var(--semantic-yellow-green-on-color)";
        }

        public static class YellowIvory
        {
            public const string Primary = "var(--semantic-yellow-ivory-primary)";
            public const string Secondary = "var(--semantic-yellow-ivory-secondary)";
            public const string Tertiary = "var(--semantic-yellow-ivory-tertiary)";
            public const string Surface1 = "var(--semantic-yellow-ivory-surface-1)";
            public const string Surface2 = "var(--semantic-yellow-ivory-surface-2)";
            public const string Border1 = "var(--semantic-yellow-ivory-border-1)";
            public const string Border2 = "var(--semantic-yellow-ivory-border-2)";
            public const string OnColor = "var(--semantic-yellow-ivory-on-color)";
        }
    }

    /// <summary>
    /// Дизайн-токены цвета границ/обводки
    /// </summary>
    public static class Strokes
    {
        /// <summary>
        /// Strokes contains only a Divider group with two roles, Primary and Secondary, rather than
        /// the eight roles of the palettes.
        /// </summary>
        public static class Divider
        {
            public const string Primary = "var(--strokes-divider-primary)";
            public const string Secondary = "var(--strokes-divider-secondary)";
        }
    }

    /// <summary>
    /// Дизайн-токены дополнительных цветов
    /// </summary>
    public static class Absolute
    {
        /// <summary>
        /// The absolute colors are var() references too, so a theme that redefines --absolute-black
        /// or --absolute-white changes them as well; they are not literal color values.
        /// </summary>
        public const string Black = "var(--absolute-black)";
        public const string White = "var(--absolute-white)";
    }
}
