/*
 * Helpers for PostgreSQL ltree paths whose labels encode Guids and, in org-structure paths, an
 * escaped row value followed by a data set Guid. A Guid becomes a label by swapping hyphens for
 * underscores, and row values are escaped to letters, digits and underscores, so every label stays
 * within ltree's allowed characters. Paths are split on dots into sets of labels, built up with
 * Concat or ToLTree, and decoded with SplitIntoGuid, SplitIntoOrgStructureKeys and GetParentLabel.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.OHS;

namespace WelveLia.Domain.Common.Extensions;

public static class LTreeExtensions
{
    public static bool IsNullOrEmpty(this LTree path)
    {
        // This works on the path's text, so null and empty text are treated alike.
        return string.IsNullOrEmpty(path.ToString());
    }

    public static bool IsNotNullOrEmpty(this LTree path)
    {
        return !path.IsNullOrEmpty();
    }

    public static HashSet<string> SplitIntoString(this LTree path)
    {
        // A HashSet drops repeated labels and does not guarantee order. For example, 'a.b.a'
        // yields two entries, and an empty path yields a single empty label.
        return [.. path.ToString().Split(LTreeConstants.SEPARATOR)];
    }

    /// <summary>
    /// Parses every label of the path as a Guid.
    /// </summary>
    public static HashSet<Guid> SplitIntoGuid(this LTree path)
    {
        // A label that is not a Guid in underscore form makes Guid.Parse throw; an empty path
        // gives one empty label, which throws too.
        return [.. path.SplitIntoString().Select(FromLTreeLabel)];
    }

    public static bool IsDirectChildOf(this LTree path, LTree parent)
    {
        // A direct child has exactly one more distinct label and starts with the parent's text
        // plus a dot. For example, 'a.b' is a child of 'a', but 'a.b.c' and 'ab.c' are not.
        return path.SplitIntoString().Count == parent.SplitIntoString().Count + 1
            && path.ToString().StartsWith(parent.ToString() + '.');
    }

    public static LTree Concat(this LTree path, params string[] labels)
    {
        // With an empty base, the labels alone form the path, so there is no leading dot.
        if (path.IsNullOrEmpty())
        {
            return new LTree(string.Join(LTreeConstants.SEPARATOR, labels));
        }

        // For example, the base 'a.b' with labels 'c' and 'd' gives 'a.b.c.d'.
        return new LTree(string.Join(LTreeConstants.SEPARATOR, [path, string.Join(LTreeConstants.SEPARATOR, labels)]));
    }

    public static LTree Concat(this LTree path, params Guid[] labels)
    {
        // Each Guid is first turned into its underscore label and then joined like string labels.
        return path.Concat([.. labels.Select(label => label.ToLTreeLabel())]);
    }

    public static (Guid Key, string Value)[] SplitIntoOrgStructureKeys(
        this LTree path
    )
    {
        // Each label is split by position: its last 36 characters are the data set Guid label, and
        // everything before them is the escaped row value. For example, 'abc' followed by a Guid
        // label gives ('abc', that Guid). A label shorter than 36 characters makes the range slice
        // throw.
        return
        [.. path
            .SplitIntoString()
            .Select(k =>
            {
                return (
                    Key: k[^LTreeConstants.GUID_LENGTH..].FromLTreeLabel(),
                    Value: k[..^LTreeConstants.GUID_LENGTH].UnescapeLTreeRowId()
                );
            })];
    }

    public static bool BelongsTo(this LTree path, OrganizationalStructure orgStructure)
    {
        // The result is true only when every label's Guid is the Id of one of the structure's data
        // sets; one unknown Guid makes it false.
        return path.SplitIntoOrgStructureKeys().All(key => orgStructure.DataSets.Any(set => set.Id == key.Key));
    }

    public static LTree ToLTree(this IDictionary<Guid, string> dict)
    {
        // Each entry becomes the escaped value followed directly by the key label, with no
        // separator, which is why SplitIntoOrgStructureKeys splits at a fixed Guid length. Entries
        // follow the dictionary's enumeration order.
        return new LTree(string.Join(LTreeConstants.SEPARATOR, dict.Select(kvp => kvp.Value.EscapeLTreeRowId() + kvp.Key.ToLTreeLabel())));
    }

    public static LTree ToLTree(this IReadOnlyCollection<(string Value, Guid Key)> keys)
    {
        // This uses the same label format as the dictionary overload, but order and repeated keys
        // come from the collection as given.
        return new LTree(string.Join(LTreeConstants.SEPARATOR, keys.Select(kvp => kvp.Value.EscapeLTreeRowId() + kvp.Key.ToLTreeLabel())));
    }

    public static string ToLTreeLabel(this Guid guid)
    {
        // Guid.ToString() gives the 36-character hyphenated form; swapping the hyphens for
        // underscores keeps the length at GUID_LENGTH.
        return guid.ToString().Replace(LTreeConstants.GUID_SEPARATOR, LTreeConstants.GUID_REPLACEMENT);
    }

    public static Guid FromLTreeLabel(this string label)
    {
        // This reverses ToLTreeLabel, and Guid.Parse throws on text that is not a Guid once
        // underscores become hyphens.
        return Guid.Parse(label.Replace(LTreeConstants.GUID_REPLACEMENT, LTreeConstants.GUID_SEPARATOR));
    }

    /// <summary>
    /// Keeps ASCII letters and digits; every other character becomes its UTF-8 bytes, each as the
    /// prefix plus two uppercase hex digits ("é" gives "__C3__A9", "_" gives "__5F").
    /// UnescapeLTreeRowId reverses it.
    /// </summary>
    public static string EscapeLTreeRowId(this string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        // Runes are used rather than chars so that a surrogate pair is encoded as one code point.
        foreach (var rune in value.EnumerateRunes())
        {
            // Underscore is escaped too, so every '__' in the output begins an escape sequence.
            if (rune.IsAscii && char.IsAsciiLetterOrDigit((char)rune.Value))
            {
                builder.Append((char)rune.Value);
                continue;
            }

            // One rune needs at most four UTF-8 bytes, and only the bytes EncodeToUtf8 reports as
            // written are emitted.
            Span<byte> bytes = stackalloc byte[4];
            foreach (var b in bytes[..rune.EncodeToUtf8(bytes)])
                builder.Append(LTreeConstants.ROW_ID_ESCAPE_PREFIX).Append(b.ToString("X2"));
        }

        return builder.ToString();
    }

    public static string UnescapeLTreeRowId(this string label)
    {
        var prefixLength = LTreeConstants.ROW_ID_ESCAPE_PREFIX.Length;
        // An escape sequence is the prefix plus two hex digits, four characters in all.
        var sequenceLength = prefixLength + 2;

        // A label with no prefix cannot contain escapes and is returned unchanged.
        if (!label.Contains(LTreeConstants.ROW_ID_ESCAPE_PREFIX, StringComparison.Ordinal))
        {
            return label;
        }

        var builder = new System.Text.StringBuilder(label.Length);
        // Decoded bytes are buffered so that a multi-byte UTF-8 character is decoded as a whole;
        // for example, '__C3__A9' becomes one 'é'.
        List<byte> pendingBytes = [];

        for (var index = 0; index < label.Length;)
        {
            // Only the prefix followed by two uppercase hex digits counts as an escape; a lone
            // '__' or lowercase hex is copied as literal text.
            if (index + sequenceLength <= label.Length &&
                label.AsSpan(index).StartsWith(LTreeConstants.ROW_ID_ESCAPE_PREFIX) &&
                IsUpperHex(label[index + prefixLength]) &&
                IsUpperHex(label[index + prefixLength + 1]))
            {
                var hex = label.Substring(index + prefixLength, 2);
                pendingBytes.Add(Convert.ToByte(hex, 16));
                index += sequenceLength;
                continue;
            }

            // A literal character ends a byte run, so pending bytes are decoded before it is
            // appended.
            FlushPendingBytes(builder, pendingBytes);
            builder.Append(label[index]);
            index++;
        }

        // This flushes bytes from an escape run at the very end of the label.
        FlushPendingBytes(builder, pendingBytes);
        return builder.ToString();
    }

    private static bool IsUpperHex(char symbol)
    {
        // Only uppercase hex is accepted, matching the 'X2' format used when escaping.
        return char.IsAsciiDigit(symbol) || symbol is >= 'A' and <= 'F';
    }

    private static void FlushPendingBytes(
        System.Text.StringBuilder builder,
        List<byte> pendingBytes
    )
    {
        if (pendingBytes.Count == 0)
        {
            return;
        }

        // Encoding.UTF8 turns invalid byte runs into replacement characters instead of throwing.
        builder.Append(System.Text.Encoding.UTF8.GetString(pendingBytes.ToArray()));
        pendingBytes.Clear();
    }

    /// <summary>
    /// Parses the penult LTree label as a GUID.
    /// </summary>
    /// <param name="path">The LTree path object to extract and parse the penult label from.</param>
    /// <returns>The GUID parsed from the penult label string. Returns null if the path doesn't explicitly contains parent</returns>
    public static Guid? GetParentLabel(this LTree path)
    {
        var pathStr = path.ToString();
        if (string.IsNullOrEmpty(pathStr))
        {
            return null;
        }

        // Empty labels are dropped, so stray dots don't count. For example, 'a.b.c' yields 'b'
        // parsed as a Guid, and a single label yields null.
        var labels = pathStr.Split(LTreeConstants.SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
        return labels.Length > 1 ? labels[^2].FromLTreeLabel() : null;
    }
}
