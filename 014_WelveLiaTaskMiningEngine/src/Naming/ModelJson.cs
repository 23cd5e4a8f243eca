/*
 * Removes an optional Markdown code fence from a reply and parses what is left as JSON, throwing
 * JsonException with a character offset at the first syntax error. ReadValue either returns a
 * finished value or, for a non-empty array or object, pushes a Container and goes straight on to
 * its first element. ReadDocument then adds each finished value to the container on top of the
 * stack, consumes the next comma or closing bracket, and passes each closed container up to its
 * parent. Strings and member names are kept, while numbers, booleans and null are only checked and
 * mapped to fixed ModelValue members.
 */
using System.Text;
using System.Text.Json;

namespace WelveLia.TaskMining.Engine.Naming;

// A hand-written reader for the model's JSON answers. Open containers are kept on an
// explicit stack instead of the call stack, so deep nesting is limited by `MaxDepth`
// and not by recursion.
internal static class ModelJson
{
    private const int MaxDepth = 9997;
    /// <summary>
    /// Counts only the digits before any fraction or exponent, without the minus sign; the error
    /// message in ReadNumber spells out the same figure.
    /// </summary>
    private const int MaxIntegerDigits = 4300;

    public static string StripMarkdown(string text)
    {
        var trimmed = text.Trim();
        // Only text starting with three backticks changes: the opening fence line, language tag
        // included, is dropped, and the last line only if it is a bare fence, so an unclosed fence
        // keeps all later lines.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return trimmed;
        }
        var lines = SplitLines(trimmed).Skip(1).ToList();
        if (lines.Count > 0 && lines[^1].Trim() == "```")
        {
            lines.RemoveAt(lines.Count - 1);
        }
        // Lines are rejoined with \n whatever breaks they had, then trimmed again.
        return string.Join("\n", lines).Trim();
    }

    public static ModelValue Parse(string text) => new Reader(text).ReadDocument();

    private static readonly char[] LineBreaks = ['\n', '\r', '\v', '\f', '\x1c', '\x1d', '\x1e', '\x85', '\x2028', '\x2029'];

    /// <summary>
    /// Treats \r\n as one break, and a break at the very end adds no empty line: "a\n" gives one
    /// line, "a\n\nb" gives "a", "" and "b".
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        var lines = new List<string>();
        var start = 0;
        while (start < text.Length)
        {
            var break_ = text.IndexOfAny(LineBreaks, start);
            if (break_ < 0)
            {
                lines.Add(text[start..]);
                break;
            }
            lines.Add(text[start..break_]);
            start = break_ + (text[break_] == '\r' && break_ + 1 < text.Length && text[break_ + 1] == '\n' ? 2 : 1);
        }
        return lines;
    }

    /// <summary>
    /// One open array or object: the reader sets exactly one of Items or Members, and PendingKey
    /// names the object member whose value is being read.
    /// </summary>
    private sealed class Container
    {
        public List<ModelValue>? Items { get; init; }
        public ModelObject? Members { get; init; }
        public string PendingKey { get; set; } = string.Empty;
    }

    private sealed class Reader(string text)
    {
        /// <summary>
        /// Innermost open container on top; an empty stack means the value in hand is the whole
        /// document.
        /// </summary>
        private readonly Stack<Container> open = new();
        private int position;

        /// <summary>
        /// For [1,{"a":[]}] the array is pushed and 1 read; the loop adds 1, sees ',', pushes the
        /// object with key a and gets [] back whole; it sets a, pops the object on '}', adds it to
        /// the array, pops that on ']', and finds the stack empty.
        /// </summary>
        public ModelValue ReadDocument()
        {
            var value = ReadValue();
            while (true)
            {
                if (open.Count == 0)
                {
                    SkipWhitespace();
                    // Only whitespace may follow the top-level value, so "{} x" fails with Extra
                    // data.
                    if (position != text.Length)
                    {
                        throw Error("Extra data");
                    }
                    return value;
                }
                var frame = open.Peek();
                SkipWhitespace();
                if (frame.Items is { } items)
                {
                    // The value is added before the delimiter is checked, so it is kept whether a
                    // comma or ']' follows.
                    items.Add(value);
                    if (TryConsume(']'))
                    {
                        open.Pop();
                        // The closed array becomes the value in hand, which the next pass adds to
                        // its parent or returns.
                        value = ModelValue.FromArray(items);
                    }
                    else if (TryConsume(','))
                    {
                        value = ReadValue();
                    }
                    else
                    {
                        throw Error("Expecting ',' delimiter");
                    }
                }
                else if (frame.Members is { } members)
                {
                    members.Set(frame.PendingKey, value);
                    if (TryConsume('}'))
                    {
                        open.Pop();
                        value = ModelValue.FromObject(members);
                    }
                    else if (TryConsume(','))
                    {
                        SkipWhitespace();
                        // ReadKey needs a quote at once, so {"a":1,} fails with the property-name
                        // error; in an array, [1,] fails in ReadNumber with Expecting value.
                        frame.PendingKey = ReadKey();
                        value = ReadValue();
                    }
                    else
                    {
                        throw Error("Expecting ',' delimiter");
                    }
                }
            }
        }

        /// <summary>
        /// Returns only complete values: a scalar, or an empty object or array; a non-empty
        /// container is pushed and the loop reads its first element, leaving the rest to
        /// ReadDocument.
        /// </summary>
        private ModelValue ReadValue()
        {
            while (true)
            {
                SkipWhitespace();
                if (position >= text.Length)
                {
                    throw Error("Expecting value");
                }
                switch (text[position])
                {
                    case '{':
                        EnsureDepth();
                        position++;
                        SkipWhitespace();
                        if (TryConsume('}'))
                        {
                            return ModelValue.FromObject(new ModelObject());
                        }
                        // The first key is read before its value, so PendingKey is set by the time
                        // ReadDocument stores that value.
                        Open(new Container { Members = new ModelObject() }).PendingKey = ReadKey();
                        continue;
                    case '[':
                        EnsureDepth();
                        position++;
                        SkipWhitespace();
                        if (TryConsume(']'))
                        {
                            return ModelValue.FromArray([]);
                        }
                        Open(new Container { Items = [] });
                        continue;
                    case '"':
                        return ModelValue.FromString(ReadString());
                    // A 't' or 'f' not followed by the whole word falls to default, where
                    // ReadNumber throws Expecting value; both words give the same
                    // ModelValue.Boolean, so the result does not say which was read.
                    case 't' when TryConsumeWord("true"):
                    case 'f' when TryConsumeWord("false"):
                        return ModelValue.Boolean;
                    case 'n' when TryConsumeWord("null"):
                        return ModelValue.Null;
                    // "NaN", "Infinity" and "-Infinity" are accepted as numbers; a near
                    // miss is read as an ordinary number and fails there.
                    case 'N' when TryConsumeWord("NaN"):
                    case 'I' when TryConsumeWord("Infinity"):
                    // Any other '-' reaches default and is read as a negative number.
                    case '-' when TryConsumeWord("-Infinity"):
                        return ModelValue.Number;
                    default:
                        ReadNumber();
                        return ModelValue.Number;
                }
            }
        }

        // A new container may not open once `MaxDepth` containers are already open.
        private void EnsureDepth()
        {
            // Only non-empty containers go on the stack, but this check runs before emptiness is
            // known, so with MaxDepth open even [] is refused.
            if (open.Count >= MaxDepth)
            {
                throw Error("Nesting too deep");
            }
        }

        private Container Open(Container container)
        {
            open.Push(container);
            return container;
        }

        // An object member's name: a quoted string followed by a colon.
        private string ReadKey()
        {
            if (position >= text.Length || text[position] != '"')
            {
                throw Error("Expecting property name enclosed in double quotes");
            }
            var key = ReadString();
            SkipWhitespace();
            if (!TryConsume(':'))
            {
                throw Error("Expecting ':' delimiter");
            }
            return key;
        }

        // A lone surrogate escape is kept as-is, not replaced.
        private string ReadString()
        {
            // The opening quote's offset is kept for unterminated-string errors; other errors
            // point at the offending character.
            var start = position;
            position++;
            var builder = new StringBuilder();
            while (true)
            {
                if (position >= text.Length)
                {
                    throw Error("Unterminated string starting", start);
                }
                var character = text[position++];
                if (character == '"')
                {
                    return builder.ToString();
                }
                // Raw tab, newline and every other character below 0x20 must arrive escaped.
                if (character < 0x20)
                {
                    throw Error("Invalid control character", position - 1);
                }
                if (character != '\\')
                {
                    builder.Append(character);
                    continue;
                }
                if (position >= text.Length)
                {
                    throw Error("Unterminated string starting", start);
                }
                switch (text[position++])
                {
                    case '"': builder.Append('"'); continue;
                    case '\\': builder.Append('\\'); continue;
                    case '/': builder.Append('/'); continue;
                    case 'b': builder.Append('\b'); continue;
                    case 'f': builder.Append('\f'); continue;
                    case 'n': builder.Append('\n'); continue;
                    case 'r': builder.Append('\r'); continue;
                    case 't': builder.Append('\t'); continue;
                    case 'u': builder.Append(ReadCodeUnit()); continue;
                    // position - 2 points at the backslash.
                    default: throw Error("Invalid \\escape", position - 2);
                }
            }
        }

        /// <summary>
        /// Reads exactly four hex digits as one UTF-16 code unit: 0041 gives ((0*16+0)*16+4)*16+1 =
        /// 65, 'A'; a character outside the BMP arrives as two escapes appended one by one, and
        /// errors point at the u.
        /// </summary>
        private char ReadCodeUnit()
        {
            if (position + 4 > text.Length)
            {
                throw Error("Invalid \\uXXXX escape", position - 1);
            }
            var unit = 0;
            for (var index = 0; index < 4; index++)
            {
                var digit = HexValue(text[position + index]);
                if (digit < 0)
                {
                    throw Error("Invalid \\uXXXX escape", position - 1);
                }
                unit = unit * 16 + digit;
            }
            position += 4;
            return (char)unit;
        }

        private static int HexValue(char character) => character switch
        {
            >= '0' and <= '9' => character - '0',
            >= 'a' and <= 'f' => character - 'a' + 10,
            >= 'A' and <= 'F' => character - 'A' + 10,
            _ => -1,
        };

        /// <summary>
        /// Checks a number and moves past it without keeping its value; a leading 0 ends the
        /// integer part, so in 012 only 0 is read and the 1 fails later as extra data or a missing
        /// delimiter.
        /// </summary>
        private void ReadNumber()
        {
            var start = position;
            if (Peek() == '-')
            {
                position++;
            }
            if (Peek() == '0')
            {
                position++;
            }
            else if (Peek() is >= '1' and <= '9')
            {
                SkipDigits();
            }
            else
            {
                // Rewinding makes the error point at the value's start, such as the '-' in -x.
                position = start;
                throw Error("Expecting value");
            }
            // For -1234.5 this is 4: the sign is left out and the fraction is not read yet.
            var digits = position - start - (text[start] == '-' ? 1 : 0);
            var integer = true;
            // The dot is taken only with a digit after it, so in 1. it stays unread and fails in
            // the caller.
            if (Peek() == '.' && IsDigitAt(position + 1))
            {
                position++;
                SkipDigits();
                integer = false;
            }
            // The e is consumed only when a digit follows its optional sign; in 1e+ it stays
            // unread.
            if (Peek() is 'e' or 'E'
                && position + 1 < text.Length
                && text[position + 1] is '+' or '-' or >= '0' and <= '9')
            {
                var mark = position + 1;
                if (text[mark] is '+' or '-')
                {
                    mark++;
                }
                if (IsDigitAt(mark))
                {
                    position = mark;
                    SkipDigits();
                    integer = false;
                }
            }
            // Only plain integers are limited; a long mantissa with a fraction or exponent passes.
            if (integer && digits > MaxIntegerDigits)
            {
                throw Error("Integer literal exceeds the limit of 4300 digits", start);
            }
        }

        private void SkipDigits()
        {
            while (IsDigitAt(position))
            {
                position++;
            }
        }

        // ASCII digits only: other Unicode decimal digits are not part of a JSON number.
        private bool IsDigitAt(int index) => index < text.Length && char.IsAsciiDigit(text[index]);

        /// <summary>
        /// '\0' at the end matches nothing callers test for, so they need no separate end check.
        /// </summary>
        private char Peek() => position < text.Length ? text[position] : '\0';

        private bool TryConsume(char expected)
        {
            if (position < text.Length && text[position] == expected)
            {
                position++;
                return true;
            }
            return false;
        }

        // Consumes `word` only when the text continues with it exactly.
        private bool TryConsumeWord(string word)
        {
            // Matching is case-sensitive and stops at the word's length, so "true" in truex is
            // consumed and the x fails afterwards.
            if (position + word.Length > text.Length || string.CompareOrdinal(text, position, word, 0, word.Length) != 0)
            {
                return false;
            }
            position += word.Length;
            return true;
        }

        // JSON's four whitespace characters, plus vertical tab and form feed.
        private void SkipWhitespace()
        {
            while (position < text.Length && text[position] is ' ' or '\t' or '\r' or '\n' or '\v' or '\f')
            {
                position++;
            }
        }

        /// <summary>
        /// Offsets are char indexes into the text given to Parse, the current position unless
        /// another is passed.
        /// </summary>
        private JsonException Error(string message, int? at = null) => new($"{message}: char {at ?? position}");
    }
}
