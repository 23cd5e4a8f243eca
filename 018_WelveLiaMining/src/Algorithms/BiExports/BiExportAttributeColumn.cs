/*
 * Builds a column alias from an attribute name and its position by appending a position postfix,
 * keeping the whole alias within 63 UTF-8 bytes. A name that would overflow is cut at text-element
 * boundaries, so a multi-byte character or combining sequence is never split.
 */
using System.Globalization;
using System.Text;

namespace WelveLia.Mining.Algorithms.BiExports;

public static class BiExportAttributeColumn
{
    #region methods solid

    private const int MaxIdentifierBytes = 63;

    public static string Alias(string attributeName, int position)
    {
        ArgumentNullException.ThrowIfNull(attributeName);

        var postfix =
            " (Атрибут " + position.ToString(CultureInfo.InvariantCulture) + ")";
        // For position 3 the postfix " (Атрибут 3)" takes 19 bytes, since each Cyrillic letter is
        // two bytes, leaving 44 bytes for the name.
        var availableBytes =
            MaxIdentifierBytes - Encoding.UTF8.GetByteCount(postfix);

        if (Encoding.UTF8.GetByteCount(attributeName) <= availableBytes)
        {
            return attributeName + postfix;
        }

        var builder = new StringBuilder();
        var usedBytes = 0;
        var enumerator = StringInfo.GetTextElementEnumerator(attributeName);

        // Never cut a UTF-8 character in half. If the first visible character
        // still does not fit, the stable position is the alias.
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            var bytes = Encoding.UTF8.GetByteCount(element);

            if (usedBytes + bytes > availableBytes)
            {
                break;
            }

            builder.Append(element);
            usedBytes += bytes;
        }

        return builder + postfix;
    }

    #endregion
}
