/*
 * Extension methods that add page breaks and paragraphs to a Word body, list heading texts,
 * replace placeholder text, find paragraphs and detach elements. Methods returning Result or
 * DataResult run inside ExceptionInterceptor.Use, so a null body or a thrown exception comes back
 * as a failed result; the other helpers let exceptions escape.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.OpenXMLTools.Helpers.Exceptions;
using WelveLia.OpenXMLTools.Helpers;
using WelveLia.OpenXMLTools.Models.Results;

namespace WelveLia.OpenXMLTools.Extensions
{
    public static class BodyExtensions
    {
        /// <summary>
        /// Appends a paragraph holding one run with a page break at the end of the body.
        /// </summary>
        public static Result AddPageBreak(this Body wordBody)
        {
            return ExceptionInterceptor.Use(() =>
                {
                    if (wordBody == null)
                        throw new Exception(Models.Consts.ExceptionMessages.BODY_IS_NULL);

                    var newPageBreak = new Paragraph(
                        new Run(
                          DocumentHelper.GetPageBreak()));

                    wordBody.Append(newPageBreak);
                });
        }

        public static DataResult<Paragraph> AppendParagraph(this Body wordBody, IEnumerable<Run> runs, ParagraphProperties? props = null)
        {
            return ExceptionInterceptor.Use(() =>
            {
                if (wordBody == null)
                    throw new Exception(Models.Consts.ExceptionMessages.BODY_IS_NULL);

                var p = new Paragraph();

                if (props != null)
                {
                    // Deep-cloned because an Open XML element can have only one parent, which
                    // leaves the caller's properties free to reuse.
                    p.ParagraphProperties = DocumentHelper.Clone<ParagraphProperties>(props);
                }

                // Runs are appended as given; one that already has a parent makes Append throw,
                // and that comes back as a failed result before the paragraph reaches the body.
                foreach (var r in runs)
                {
                    p.Append(r);
                }

                wordBody.Append(p);
                return p;
            });
        }

        public static DataResult<string[]> GetAllSectionsWithLevel(this Body body, string[]? blockedSectionKeys = null)
        {
            return ExceptionInterceptor.Use(() =>
            {
                if (blockedSectionKeys == null)
                    blockedSectionKeys = Array.Empty<string>();


                List<string> texts = new List<string>();

                // Only direct children of the body are walked; a paragraph counts when its style
                // id contains the character 1, as in Heading1.
                foreach (var item in body)
                {
                    var c = item.CloneNode(true);
                    if (c.GetType() == typeof(Paragraph))
                    {
                        var p = c as Paragraph;
                        if (p.ParagraphProperties != null &&
                            p.ParagraphProperties.ParagraphStyleId != null &&
                            p.ParagraphProperties.ParagraphStyleId.Val.Value.Contains("1"))
                        {
                            texts.Add(p.InnerText.ToSentenceCase());
                        }
                    }
                }
                // Blocked keys match ignoring case and outer spaces, so "  CONTENTS " drops a
                // heading returned as "Contents".
                return texts.Where(s => !blockedSectionKeys.Any(bs => bs.ToLower().Trim() == s.ToLower().Trim())).ToArray();
            });

        }

        private static string ToSentenceCase(this string stringRow)
        {
            if (stringRow.Length == 0) return "";
            // For example "hELLO wORLD" becomes "Hello world".
            return stringRow[0].ToString().ToUpper() + stringRow.Substring(1).ToLower();
        }

        public static void ReplaceText(this Body body, string placeholder, string? value)
        {
            // Each Text node is checked alone, so a placeholder is replaced only where it lies
            // whole inside one Text; a null value removes it.
            foreach (Text text in
            body.Descendants<Text>()
                .Where(x => x.Text.Contains(placeholder)))
            {
                text.Text = text.Text.Replace(placeholder, value ?? "");
            }
        }

        public static void ReplaceText(this Paragraph paragraph, string placeholder, string? value)
        {
            if (paragraph.InnerText.Trim().Contains(placeholder))
            {
                var runs = paragraph.Descendants<Run>().ToList();
                if (runs.Count() == 0)
                    return;

                // The whole paragraph text becomes value, not just the placeholder: Text is
                // stripped from every run after the first, and the first run keeps its formatting.
                foreach (var run in runs.Skip(1))
                {
                    run.RemoveAllChildren<Text>();
                }

                var firstRun = runs[0];
                var text = firstRun.GetFirstChild<Text>() ?? firstRun.AppendChild(new Text());

                // Установите значение новой строки.
                text.Text = value;
            }
        }

        public static Paragraph? FindParagraphByText(this Body body, string text)
        {
            return body
                .Descendants<Paragraph>()
                .FirstOrDefault(p => p.InnerText.Contains(text));
        }

        public static void FillTableCell(this TableRow row, string placeholder, string value)
        {
            // Only the first cell whose trimmed text equals the placeholder exactly, case
            // included, is filled, and its text collapses into the first run.
            var cell = row.Descendants<TableCell>().FirstOrDefault(p => p.InnerText.Trim().Equals(placeholder));
            if (cell != null)
            {
                var runs = cell.Descendants<Run>().ToList();
                if (runs.Count() == 0)
                    return;

                foreach (var run in runs.Skip(1))
                {
                    run.RemoveAllChildren<Text>();
                }

                var firstRun = runs[0];
                var text = firstRun.GetFirstChild<Text>() ?? firstRun.AppendChild(new Text());

                // Установите значение новой строки.
                text.Text = value;
            }

        }

        public static void RemoveIfParentExists(this OpenXmlElement element)
        {
            // A null or detached element is left alone.
            if (element?.Parent != null)
            {
                element.Remove();
            }
        }
    }
}
