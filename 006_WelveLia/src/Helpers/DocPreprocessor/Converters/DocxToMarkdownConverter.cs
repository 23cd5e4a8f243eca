/*
 * Converts a .docx file to Markdown text, first through NPOI's document model and, if that throws,
 * by reading word/document.xml straight from the ZIP package with regular expressions. The NPOI
 * path turns each paragraph into Markdown, with heading marks, bold/italic/strike wrappers and
 * list prefixes, and then renders each table as a pipe table; all paragraphs come out before all
 * tables. The fallback path turns tables into pipe tables first and then emits the plain text of
 * the remaining paragraphs. Both paths separate blocks with a blank line and trim the final
 * string.
 */
using Microsoft.Extensions.FileProviders.Physical;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.XWPF.UserModel;
using WelveLia.Infrastructure.Ai.Interfases;
using System.Text;
using System.Text.RegularExpressions;

namespace WelveLia.Helpers.DocPreprocessor.Converters
{
    public class DocxToMarkdownConverter : IDocumentToMarkdownConverter
    {
        public bool CanConvert(string filePath)
        {
            return Path.GetExtension(filePath).Equals(".docx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the blocking NPOI work on the thread pool. Any exception inside the try sends the
        /// file to the ZIP/regex fallback, and that includes the OperationCanceledException thrown
        /// by the checks in the loops.
        /// </summary>
        public async Task<string> ConvertToMarkdownAsync(string filePath, CancellationToken ct = default)
        {
            var result = await Task.Run(() =>
            {
                try
                {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    using (var document = new XWPFDocument(fileStream))
                    {
                        var markdownContent = new StringBuilder();

                        // Process paragraphs
                        foreach (var paragraph in document.Paragraphs)
                        {
                            ct.ThrowIfCancellationRequested();

                            // Paragraphs that convert to whitespace are dropped, so empty Word
                            // paragraphs leave no extra blank lines.
                            var markdownParagraph = ConvertParagraphToMarkdown(paragraph);
                            if (!string.IsNullOrWhiteSpace(markdownParagraph))
                            {
                                markdownContent.AppendLine(markdownParagraph);
                                markdownContent.AppendLine();
                            }
                        }

                        // Process tables
                        foreach (var table in document.Tables)
                        {
                            ct.ThrowIfCancellationRequested();

                            var tableMarkdown = ConvertTableToMarkdown(table);
                            if (!string.IsNullOrWhiteSpace(tableMarkdown))
                            {
                                markdownContent.AppendLine(tableMarkdown);
                                markdownContent.AppendLine();
                            }
                        }

                        // Trimming removes the trailing blank line left after the last block, and
                        // a document with no text gives an empty string.
                        return markdownContent.ToString().Trim();

                    }
                }
                catch (Exception)
                {
                    return TryAlternativeExtraction(filePath);
                }
            }, ct);

            return result;
        }

        /// <summary>
        /// Fallback that treats the .docx as a ZIP archive and reads word/document.xml as raw text.
        /// Any failure, including a missing entry or a file that is not a ZIP, is rethrown as
        /// InvalidOperationException with the original exception as the inner one.
        /// </summary>
        private static string TryAlternativeExtraction(string filePath)
        {
            try
            {
                // Try to read as ZIP archive
                using (var archive = System.IO.Compression.ZipFile.OpenRead(filePath))
                {
                    var documentEntry = archive.GetEntry("word/document.xml");
                    if (documentEntry == null)
                        throw new InvalidOperationException("Invalid DOCX format - document.xml not found");

                    using (var stream = documentEntry.Open())
                    using (var reader = new StreamReader(stream))
                    {
                        var xmlContent = reader.ReadToEnd();

                        // Extract both text and tables from XML directly
                        return ExtractTextAndTablesFromDocumentXml(xmlContent);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Could not process DOCX file: {ex.Message}. " + "This might be a corrupted or unsupported DOCX format.", ex);
            }
        }

        /// <summary>
        /// Works on the raw XML without parsing it. It emits tables first, then strips every table
        /// element so that cell text is not emitted a second time as paragraph text, and then joins
        /// the w:t text of each remaining w:p into one line per paragraph.
        /// </summary>
        private static string ExtractTextAndTablesFromDocumentXml(string xmlContent)
        {
            var result = new StringBuilder();

            // Extract tables first
            var tableMatches = System.Text.RegularExpressions.Regex.Matches(xmlContent, @"<w:tbl[^>]*>.*?</w:tbl>", System.Text.RegularExpressions.RegexOptions.Singleline);
            // Each table match is non-greedy and uses Singleline so that it spans line breaks and
            // stops at the first closing table tag.
            foreach (System.Text.RegularExpressions.Match tableMatch in tableMatches)
            {
                var tableXml = tableMatch.Value;
                var tableMarkdown = ExtractTableFromXml(tableXml);
                if (!string.IsNullOrWhiteSpace(tableMarkdown))
                {
                    result.AppendLine(tableMarkdown);
                    result.AppendLine();
                }
            }

            // Remove tables from content to avoid duplicate text extraction
            var contentWithoutTables = System.Text.RegularExpressions.Regex.Replace(xmlContent, @"<w:tbl[^>]*>.*?</w:tbl>", "", System.Text.RegularExpressions.RegexOptions.Singleline);

            // Extract text from paragraphs
            var textMatches = System.Text.RegularExpressions.Regex.Matches(contentWithoutTables, @"<w:t[^>]*>([^<]*)</w:t>");
            var paragraph = new List<string>();
            var currentParagraph = new StringBuilder();

            var paragraphMatches = System.Text.RegularExpressions.Regex.Matches(contentWithoutTables, @"<w:p[^>]*>.*?</w:p>", System.Text.RegularExpressions.RegexOptions.Singleline);

            foreach (System.Text.RegularExpressions.Match paraMatch in paragraphMatches)
            {
                var paraXml = paraMatch.Value;
                var textInParagraphMatches = System.Text.RegularExpressions.Regex.Matches(paraXml, @"<w:t[^>]*>([^<]*)</w:t>");

                var paragraphText = new StringBuilder();
                foreach (System.Text.RegularExpressions.Match textMatch in textInParagraphMatches)
                {
                    // document.xml stores text XML-escaped, so entities such as &amp; are decoded
                    // here. Runs are joined with no separator because Word can split one word
                    // across several runs.
                    var textItem = System.Net.WebUtility.HtmlDecode(textMatch.Groups[1].Value);
                    paragraphText.Append(textItem);
                }

                // Paragraphs whose runs hold only whitespace are skipped, so they add no blank
                // blocks.
                var paragraphContent = paragraphText.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(paragraphContent))
                {
                    paragraph.Add(paragraphContent);
                }
            }

            // Add paragraphs to result
            foreach (var para in paragraph)
            {
                result.AppendLine(para);
                result.AppendLine();
            }

            return result.ToString().Trim();
        }

        /// <summary>
        /// Builds a pipe table from the rows and cells matched in one table's XML. The first row
        /// becomes the header, and the separator row takes its column count from that row. For
        /// example, rows [Name, Age] and [Ann, 30] give "| Name | Age |", then "| --- | --- |",
        /// then "| Ann | 30 |".
        /// </summary>
        private static string ExtractTableFromXml(string tableXml)
        {
            var result = new StringBuilder();
            var rows = new List<List<string>>();

            // Extract rows
            var rowMatches = System.Text.RegularExpressions.Regex.Matches(tableXml, @"<w:tr[^>]*>.*?</w:tr>", System.Text.RegularExpressions.RegexOptions.Singleline);

            foreach (System.Text.RegularExpressions.Match rowMatch in rowMatches)
            {
                var rowXml = rowMatch.Value;
                var cells = new List<string>();

                // Extract cells in this row
                var cellMatches = System.Text.RegularExpressions.Regex.Matches(rowXml, @"<w:tc[^>]*>.*?</w:tc>", System.Text.RegularExpressions.RegexOptions.Singleline);

                foreach (System.Text.RegularExpressions.Match cellMatch in cellMatches)
                {
                    var cellXml = cellMatch.Value;
                    // Extract text from all w:t elements in the cell
                    var textMatches = System.Text.RegularExpressions.Regex.Matches(cellXml, @"<w:t[^>]*>([^<]*)</w:t>");
                    var cellText = new StringBuilder();

                    foreach (System.Text.RegularExpressions.Match textMatch in textMatches)
                    {
                        // Text is stored XML-escaped, so entities such as &amp; are decoded before
                        // the runs are joined with no separator.
                        var textItem = System.Net.WebUtility.HtmlDecode(textMatch.Groups[1].Value);
                        cellText.Append(textItem);
                    }

                    cells.Add(cellText.ToString().Trim());
                }

                // Rows with no matched cells are left out, and if every row is left out the table
                // yields an empty string.
                if (cells.Count > 0)
                {
                    rows.Add(cells);
                }
            }

            // Convert to Markdown table
            if (rows.Count == 0) return string.Empty;

            var isFirstRow = true;
            foreach (var row in rows)
            {
                result.AppendLine("| " + string.Join(" | ", row) + " |");

                if (isFirstRow)
                {
                    // Add header separator after first row
                    var separator = string.Join(" | ", row.Select(_ => "---"));
                    result.AppendLine("| " + separator + " |");
                    isFirstRow = false;
                }
            }

            return result.ToString().Trim();
        }

        /// <summary>
        /// Builds one Markdown line per paragraph in this order: heading marks, then the formatted
        /// runs, then a list prefix inserted at position 0, which puts it ahead of any heading
        /// marks already written. Paragraphs with blank text return an empty string, and the caller
        /// drops them.
        /// </summary>
        private static string ConvertParagraphToMarkdown(XWPFParagraph paragraph)
        {
            if (string.IsNullOrWhiteSpace(paragraph.Text))
                return string.Empty;

            var markdown = new StringBuilder();
            // The style is lower-cased so that the checks in GetHeadingLevel do not depend on
            // case.
            var style = paragraph.Style?.ToLower();

            // Handle headings
            var headingLevel = GetHeadingLevel(style, paragraph);
            if (headingLevel > 0)
            {
                markdown.Append(new string('#', headingLevel) + " ");
            }

            // Extract text with formatting
            foreach (var run in paragraph.Runs)
            {
                // Empty runs are skipped so that no empty marker pairs such as "****" appear.
                var text = run.Text;
                if (string.IsNullOrEmpty(text))
                    continue;

                // Apply formatting
                var formattedText = ApplyTextFormatting(text, run);
                markdown.Append(formattedText);
            }

            // Handle lists
            var numLevelText = paragraph.NumLevelText;
            // A non-null NumLevelText marks the paragraph as a list item, and the level text
            // decides whether it is numbered or bulleted.
            if (paragraph.NumLevelText != null)
            {
                // GetNumLevel returns 0, so this indentation is always empty.
                var indentation = new string(' ', GetNumLevel(paragraph) * 2);
                if (IsOrderedList(paragraph))
                    markdown.Insert(0, indentation + "1. ");
                else
                    markdown.Insert(0, indentation + "- ");
            }

            return markdown.ToString().Trim();
        }

        /// <summary>
        /// Wraps each run on its own, in the order bold, italic, strike. A bold italic run "x"
        /// becomes "***x***", and two neighbouring bold runs "a" and "b" become "**a****b**".
        /// </summary>
        private static string ApplyTextFormatting(string text, XWPFRun run)
        {
            var result = text;

            if (run.IsBold)
                result = $"**{result}**";

            if (run.IsItalic)
                result = $"*{result}*";

            if (run.IsStrikeThrough)
                result = $"~~{result}~~";

            return result;
        }

        /// <summary>
        /// Matches heading styles by substring: a style containing "title" counts as level 1. If no
        /// heading style matches, the size of the first run decides: 18 or more gives 1, 16 or 17
        /// gives 2, 14 or 15 gives 3. A null or empty style returns 0 before any size check, so the
        /// size rule applies only to paragraphs that carry some other style.
        /// </summary>
        private static int GetHeadingLevel(string style, XWPFParagraph paragraph)
        {
            if (string.IsNullOrEmpty(style))
                return 0;

            // Check style names for headings
            if (style.Contains("heading1") || style.Contains("title"))
                return 1;
            if (style.Contains("heading2"))
                return 2;
            if (style.Contains("heading3"))
                return 3;
            if (style.Contains("heading4"))
                return 4;
            if (style.Contains("heading5"))
                return 5;
            if (style.Contains("heading6"))
                return 6;

            // Check font size for implied headings
            if (paragraph.Runs.Any())
            {
                var firstRun = paragraph.Runs.First();
                var fontSize = firstRun.FontSize;
                if (fontSize >= 18)
                    return 1;
                if (fontSize >= 16)
                    return 2;
                if (fontSize >= 14)
                    return 3;
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 for every paragraph, so list items are written without nesting.
        /// </summary>
        private static int GetNumLevel(XWPFParagraph paragraph)
        {
            // Try to determine list level from paragraph properties
            // This is a simplified implementation
            return 0;
        }

        /// <summary>
        /// Word numbering formats such as "%1." contain a placeholder marked with '%', and a level
        /// text starting with a digit also counts as numbered. Any other text, such as a bullet
        /// glyph, gives an unordered item.
        /// </summary>
        private static bool IsOrderedList(XWPFParagraph paragraph)
        {
            var numText = paragraph.NumLevelText;
            return !string.IsNullOrEmpty(numText) && (numText.Contains("%") || char.IsDigit(numText.FirstOrDefault()));
        }

        /// <summary>
        /// Renders an NPOI table as a pipe table whose header is the first row. The separator's
        /// column count comes from that row, so later rows with more or fewer cells are written as
        /// they are.
        /// </summary>
        private static string ConvertTableToMarkdown(XWPFTable table)
        {
            if (table.Rows.Count == 0)
                return string.Empty;

            var markdown = new StringBuilder();
            var isFirstRow = true;

            foreach (var row in table.Rows)
            {
                var cells = new List<string>();
                foreach (var cell in row.GetTableCells())
                {
                    // Get cell text content
                    var cellText = string.Join(" ", cell.Paragraphs.Select(p => p.Text)).Trim();
                    cells.Add(cellText);
                }

                // Add table row
                markdown.AppendLine("| " + string.Join(" | ", cells) + " |");

                // Add header separator after first row
                if (isFirstRow)
                {
                    var separator = string.Join(" | ", cells.Select(_ => "---"));
                    markdown.AppendLine("| " + separator + " |");
                    isFirstRow = false;
                }
            }

            return markdown.ToString().Trim();
        }
    }
}
