using System.Text;

namespace WelveLia.Helpers.DocPreprocessor.Markdown;

/// <summary>
/// Utility class for building markdown documents with support for various
/// formatting options, such as headings, lists, tables, images, and more.
/// </summary>
public sealed class MarkdownBuilder
{
    private readonly StringBuilder _sb = new();


    public void AppendHeading(string text, int level)
    {
        // Markdown has only six heading levels, so out-of-range levels are clamped: 0 gives "#", 9
        // gives "######".
        level = Math.Clamp(level, 1, 6);
        _sb.AppendLine($"{new string('#', level)} {text.Trim()}");
        // The blank line keeps the next block from joining the heading.
        _sb.AppendLine();
    }

    /// <summary>
    /// Appends a paragraph of text to the markdown content.
    /// </summary>
    /// <param name="text">
    /// The text of the paragraph to be added. If the text is empty or consists only of
    /// whitespace, it will be ignored.
    /// </param>
    public void AppendParagraph(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            _sb.AppendLine(text.Trim());
            _sb.AppendLine();
        }
    }

    /// <summary>
    /// Appends a list item to the markdown content, supporting both ordered and unordered lists.
    /// </summary>
    /// <param name="text">The text of the list item.</param>
    /// <param name="ordered">
    /// A boolean value indicating whether the list is ordered (<c>true</c>) or unordered (<c>false</c>).
    /// </param>
    /// <param name="level">
    /// The hierarchical level of the list item, where higher values indicate increased indentation.
    /// </param>
    /// <param name="indexIfOrdered">
    /// The index number for the item, used only if <paramref name="ordered"/> is set to <c>true</c>.
    /// </param>
    public void AppendListItem(string text, bool ordered, int level, int indexIfOrdered = 1)
    {
        // Two spaces per level below the first: level 1 gets none, level 3 gets four spaces; zero
        // or negative levels also get none.
        string prefix = new(' ', Math.Max(0, level - 1) * 2);
        // The number comes from the caller; the builder does not count items.
        string marker = ordered ? $"{indexIfOrdered}." : "-";
        // No blank line follows an item, so consecutive items stay one list; EndListBlock closes
        // it.
        _sb.AppendLine($"{prefix}{marker} {text.Trim()}");
    }

    public void EndListBlock() => _sb.AppendLine();

    /// <summary>
    /// Appends a table to a markdown document, using the first row as the header.
    /// </summary>
    /// <param name="rows">
    /// The table data, represented as rows containing cells of strings.
    /// Each element in a row represents a cell's content.
    /// The first row is treated as the table header.
    /// </param>
    public void AppendTable(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // An empty table writes nothing, not even a header.
        if (rows.Count == 0) return;

        // Ensure consistent column count – pad shorter rows
        int cols = rows.Max(r => r.Count);
        // Short rows are padded with empty cells, e.g. rows of 3 and 1 cells both become 3 wide.
        var normalised = rows
            .Select(r => (IReadOnlyList<string>)Enumerable
                .Range(0, cols)
                .Select(i => i < r.Count ? r[i] : string.Empty)
                .ToList())
            .ToList();

        // The first row is always the header, because Markdown tables need one before the
        // separator.
        _sb.AppendLine("| " + string.Join(" | ", normalised[0].Select(TrimPipes)) + " |");

        // Separator
        _sb.AppendLine("| " + string.Join(" | ", Enumerable.Range(0, cols).Select(_ => "---")) + " |");

        // Remaining rows
        foreach (var row in normalised.Skip(1))
            _sb.AppendLine("| " + string.Join(" | ", row.Select(TrimPipes)) + " |");

        _sb.AppendLine();

        // Pipes are escaped so cell text cannot open a new column.
        static string TrimPipes(string s) => s.Replace("|", "\\|").Trim();
    }

    /// <summary>
    /// Appends a placeholder image to the markdown content with the specified alternative text.
    /// </summary>
    /// <param name="alt">The alternative text for the image, displayed if the image cannot be loaded.</param>
    /// <param name="relPath">The relative path to the image file. If not specified, defaults to "image.png".</param>
    public void AppendImagePlaceholder(string alt, string? relPath = null)
    {
        _sb.AppendLine($"![{alt}]({relPath ?? "image.png"})");
        _sb.AppendLine();
    }

    public void AppendHorizontalRule() => _sb.AppendLine("---");

    public override string ToString() => _sb.ToString();
}
