/*
 * Turns plain text into Markdown by walking its lines and sorting each block into a Setext
 * heading, an all-caps heading, a run of list items or a paragraph. For each block it writes to a
 * MarkdownBuilder and records a MarkdownFragment with a new GUID id, and it returns both together
 * with an outline list that stays empty. The checks run in a fixed order, so a line followed by an
 * underline is always a heading, even when it looks like a list item.
 */
using System.Text;
using WelveLia.Helpers.DocPreprocessor.Abstractions;
using WelveLia.Helpers.DocPreprocessor.Markdown;

namespace WelveLia.Helpers.DocPreprocessor.Converters;

/// <summary>
/// Простой конвертер TXT → Markdown <br/>
/// • абзацы = блоки текста, разделённые пустой строкой<br/>
/// • однострочные заголовки распознаются по:<br/>
///   – ▪  «ВСЕ ЗАГЛАВНЫЕ» и ≤ 80 символов,<br/>
///   – ▪  подчёркиванию «=»/«-» на следующей строке  (Setext-стиль),<br/>
/// • нумерованные и маркированные списки — по префиксам «1.» , «1)» , «-», «*», «•»<br/>
/// • в возвращаемом <see cref="MarkdownResult"/> заполняются <c>Fragments</c>
/// </summary>
public sealed class TxtToMarkdownConverter : IDocumentConverter
{
    /// <summary>
    /// Accepts ".txt" or "text/plain" in any letter case.
    /// </summary>
    public bool CanHandle(string kind)
    {
        kind = kind.ToLowerInvariant();
        return kind is ".txt" or "text/plain";
    }

    public async Task<MarkdownResult> ConvertAsync(Stream content, string fileName, CancellationToken ct = default)
    {
        // Registers the code-page provider so that legacy encodings such as windows-1251 can be
        // decoded. A byte order mark, if present, picks the encoding, and the stream is left open
        // because the caller owns it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // windows-1251 etc
                                                                       // пробуем определить кодировку и не роняемся на BOM
        using var reader = new StreamReader(
            content,
            encoding: null,
            detectEncodingFromByteOrderMarks: true,
            bufferSize: -1,
            leaveOpen: true);
        var text = await reader.ReadToEndAsync();

        var fragments = new List<MarkdownFragment>();
        var outline = new List<DocumentOutlineItem>();

        var md = new MarkdownBuilder();
        // CRLF endings are normalised first, so the split on '\n' leaves no trailing '\r' on any
        // line.
        var lines = text.Replace("\r\n", "\n").Split('\n');

        int i = 0;
        while (i < lines.Length)
        {
            var raw = lines[i].TrimEnd();

            if (string.IsNullOrWhiteSpace(raw))
            {
                i++;
                continue;
            }

            //──────────── Setext-заголовки (Header\n======== )
            if (i + 1 < lines.Length && (IsUnderline(lines[i + 1], '=') || IsUnderline(lines[i + 1], '-')))
            {
                // An underline of '=' gives level 1 and one of '-' gives level 2. For example,
                // "Intro" followed by "=====" becomes a level-1 heading, and both lines are
                // consumed.
                int level = lines[i + 1].Trim().StartsWith("=") ? 1 : 2;
                md.AppendHeading(raw.Trim(), level);
                fragments.Add(new MarkdownFragment(Guid.NewGuid().ToString(), FragmentType.Heading, raw.Trim(), level));
                i += 2;       // заголовок и строка с подчёркиванием
                continue;
            }

            //──────────── Заглавие CAPS
            if (raw.Length <= 80 && raw == raw.ToUpperInvariant() && raw.Any(char.IsLetter))
            {
                md.AppendHeading(raw, 2);
                fragments.Add(new MarkdownFragment(Guid.NewGuid().ToString(), FragmentType.Heading, raw, 2));
                i++;
                continue;
            }

            //──────────── Списки
            if (TryParseListLine(raw, out var ordered, out var itemText))
            {
                // The loop re-tests the current line, so the first item is taken inside it.
                // Numbered items are renumbered from 1 in the order they appear, and a line that
                // is neither a list item nor part of the list ends the block.
                int offset = 1;
                // собираем подряд идущие пункты списка
                while (i < lines.Length && TryParseListLine(lines[i], out var o, out var bodyText))
                {
                    md.AppendListItem(bodyText, o, level: 1, indexIfOrdered: offset);
                    fragments.Add(new MarkdownFragment(
                        Guid.NewGuid().ToString(), FragmentType.ListItem, bodyText, Ordered: o, ListLevel: 1));
                    if (o) offset++;
                    i++;
                }
                // Closes the list block, so that the next block is not run together with the last
                // item.
                md.EndListBlock();
                continue;
            }

            //──────────── Обычный абзац
            var para = ReadParagraph(lines, ref i);
            md.AppendParagraph(para);
            fragments.Add(new MarkdownFragment(
                Guid.NewGuid().ToString(), FragmentType.Paragraph, para));
        }

        return new MarkdownResult(md.ToString(), fragments, outline);
    }

    #region helpers
    /// <summary>
    /// Needs at least three characters, all the same, after trimming. "===" and "----" pass, while
    /// "==" and "=-=" do not.
    /// </summary>
    static bool IsUnderline(string s, char c)
    {
        s = s.Trim();
        return s.Length >= 3 && s.All(ch => ch == c);
    }

    /// <summary>
    /// Bullets are a single character followed by a space, so the body starts after the first
    /// character. A number needs ')' or '.' and then a space: "12) foo" gives ordered with body
    /// "foo", while "12.foo" and "3.5" are not list lines. On failure, body is the untrimmed input.
    /// </summary>
    static bool TryParseListLine(string s, out bool ordered, out string body)
    {
        var trimmed = s.TrimStart();

        string[] bullets = { "-", "*", "•", "–", "—" };
        if (bullets.Any(b => trimmed.StartsWith(b + " ")))
        {
            ordered = false;
            body = trimmed[1..].Trim();
            return true;
        }

        int len = 0;
        while (len < trimmed.Length && char.IsDigit(trimmed[len])) len++;
        bool startsWithNumber = len > 0;

        bool hasDelimiter = startsWithNumber
                            && (trimmed.Skip(len).FirstOrDefault() is ')' or '.');
        if (hasDelimiter
            && trimmed.Length > len + 1
            && trimmed[len + 1] == ' ')
        {
            ordered = true;
            body = trimmed[(len + 2)..].Trim();
            return true;
        }

        ordered = false;
        body = s;
        return false;
    }

    /// <summary>
    /// Читает абзац до первой пустой строки, собирая/склеивая строки исходника.
    /// </summary>
    private static string ReadParagraph(string[] lines, ref int idx)
    {
        var sb = new StringBuilder();
        while (idx < lines.Length)
        {
            var line = lines[idx];
            if (string.IsNullOrWhiteSpace(line)) { idx++; break; }

            sb.AppendLine(line.TrimEnd());
            idx++;
        }

        return sb.ToString().Trim();
    }
    #endregion
}
