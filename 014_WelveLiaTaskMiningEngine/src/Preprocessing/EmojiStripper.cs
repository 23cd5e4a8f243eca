/*
 * Removes emoji-like code points from text together with any whitespace directly after each one.
 * The text is walked one code point at a time, and a builder is created only at the first match;
 * kept stretches are copied between matches. Text with no match is returned as the same instance.
 */
using System.Globalization;
using System.Text;

namespace WelveLia.TaskMining.Engine.Preprocessing;

internal static class EmojiStripper
{
    public static string Strip(string text)
    {
        if (text.Length == 0)
        {
            return text;
        }

        StringBuilder? builder = null;
        var index = 0;
        var copiedFrom = 0;
        while (index < text.Length)
        {
            // On an invalid sequence the rune still has a UTF-16 length of one, so the index keeps
            // advancing.
            Rune.TryGetRuneAt(text, index, out var rune);
            var length = rune.Utf16SequenceLength;
            if (!IsEmoji(rune))
            {
                index += length;
                continue;
            }

            builder ??= new StringBuilder(text.Length);
            builder.Append(text, copiedFrom, index - copiedFrom);
            index += length;
            while (index < text.Length && char.IsWhiteSpace(text[index]))
            {
                index++;
            }

            copiedFrom = index;
        }

        if (builder is null)
        {
            return text;
        }

        builder.Append(text, copiedFrom, text.Length - copiedFrom);
        return builder.ToString();
    }

    private static bool IsEmoji(Rune rune)
    {
        // Above the BMP, a code point counts if it lies in the listed block or is a modifier or
        // other symbol; within the BMP, only the listed ranges and values count.
        var value = rune.Value;
        if (value > char.MaxValue)
        {
            if (value is >= 0xE0020 and <= 0xE007F)
            {
                return true;
            }

            var category = Rune.GetUnicodeCategory(rune);
            return category is UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol;
        }

        return value is
            >= 0x2600 and <= 0x27BF
            or >= 0x2B00 and <= 0x2BFF
            or >= 0xFE0E and <= 0xFE0F
            or 0x200D or 0x20E3;
    }
}
