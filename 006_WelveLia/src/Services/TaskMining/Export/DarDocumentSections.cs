/*
 * Fills a Word template body with generated content. Marker paragraphs become step lines, taken
 * either from plain names or from a flattened action graph. A marker table gets one row per
 * information system, cloned from its last row. A base64 image overwrites the template's first
 * picture, and extra breaks and the footer are trimmed. For the graph, BuildTreeFromLogs links
 * consecutive actions of every log into one graph keyed by action id and returns a parentless
 * node. WriteStepsToList then walks that node depth-first, deferring merge nodes until the
 * top-level walk ends. It yields FlatStepItem entries whose variant numbers FillHighLevelSteps
 * turns into indents and labels.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.OpenXMLTools.Extensions;
using WelveLia.ViewModels.TaskRecorder;
using System.Text;
using System.Xml;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;

namespace WelveLia.Services.TaskMining.Export
{
    internal static class DarDocumentSections
    {
        internal static string SanitizeXmlText(string? value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // XmlConvert.IsXmlSurrogatePair takes the low char first, hence value[i + 1]
                // before c.
                if (i + 1 < value.Length && char.IsHighSurrogate(c) && char.IsLowSurrogate(value[i + 1])
                    && XmlConvert.IsXmlSurrogatePair(value[i + 1], c))
                {
                    sb.Append(c).Append(value[i + 1]);
                    // Skips the low half already appended.
                    i++;
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        #region Flat model

        /// <summary>
        /// Graph node for one action id; BuildTreeFromLogs keeps NextSteps and Parents free of
        /// duplicates, so InDegree counts distinct predecessors, and a value above 1 marks a merge
        /// point that the walk defers.
        /// </summary>
        public class StepNode
        {
            public Guid ActionId { get; set; }
            public string ActionName { get; set; }
            public List<StepNode> NextSteps { get; } = new();
            public List<StepNode> Parents { get; } = new();
            public int InDegree => Parents.Count;
        }

        /// <summary>
        /// VariantNumber 0 means the main line; a positive value marks a step reached through a
        /// branch, which FillHighLevelSteps indents and prefixes.
        /// </summary>
        public class FlatStepItem
        {
            public Guid ActionId { get; set; }
            public string ActionName { get; set; }
            public int VariantNumber { get; set; }
        }

        public class DocumentContext
        {
            /// <summary>
            /// Actions whose walk has started; a later visit is skipped.
            /// </summary>
            public readonly HashSet<Guid> ProcessedActions = new();
        }

        #endregion

        #region Flat steps paragraphs

        internal static void FillHighLevelSteps(Body body, IReadOnlyList<string> stepNames)
        {
            // Without the marker paragraph nothing is written; with an empty list the marker text
            // stays in the document.
            var templateParagraph = body.FindParagraphByText("ШагВысокогоУровня");
            if (templateParagraph is null) return;

            if (stepNames.Count == 0)
            {
                return;
            }

            templateParagraph.ReplaceText("ШагВысокогоУровня", SanitizeXmlText(stepNames[0]));
            Paragraph currentParagraph = templateParagraph;

            foreach (var item in stepNames.Skip(1))
            {
                // The clone is taken from the already filled template, so its first Text holds the
                // first name and is overwritten here.
                var clonedParagraph = (Paragraph)templateParagraph.CloneNode(true);

                var clonedText = clonedParagraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().FirstOrDefault();

                if (clonedText != null)
                    clonedText.Text = SanitizeXmlText(item);

                // Each clone goes after the previous one, keeping list order.
                currentParagraph = (Paragraph)body.InsertAfter(clonedParagraph, currentParagraph);
            }
        }

        /// <summary>
        /// Every item becomes a clone of the marker paragraph, and the marker itself is removed at
        /// the end, so an empty list leaves no marker behind.
        /// </summary>
        internal static void FillHighLevelSteps(Body body, List<FlatStepItem> flatStepItems)
        {
            var templateParagraph = body.FindParagraphByText("ШагВысокогоУровня");
            if (templateParagraph is null) return;

            Paragraph currentParagraph = templateParagraph;

            foreach (var item in flatStepItems)
            {
                var clonedParagraph = (Paragraph)templateParagraph.CloneNode(true);
                clonedParagraph.ParagraphProperties ??= new ParagraphProperties();
                // Branch steps get 24 × 15 = 360 twentieths of a point of left indent; main-line
                // steps get an explicit 0, which overrides any template indent.
                var indentPx = item.VariantNumber > 0 ? 24 : 0;
                clonedParagraph.ParagraphProperties.Indentation = new Indentation { Left = (indentPx * 15).ToString() };

                clonedParagraph.ReplaceText(
                    "ШагВысокогоУровня",
                    item.VariantNumber != 0 ? $"Вариант {item.VariantNumber}: {item.ActionName}" : item.ActionName
                );

                currentParagraph = (Paragraph)body.InsertAfter(clonedParagraph, currentParagraph);
            }

            body.RemoveChild(templateParagraph);
        }

        #endregion

        #region Info systems

        internal static void FillInfoSystems(Body body, IReadOnlyList<ProjectSystemDto>? systems)
        {
            // The first table whose text contains the marker is the target; its last row serves as
            // the row template.
            var table = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>()
                .FirstOrDefault(t => t.InnerText.Contains("ЦелеваяПрограмма"));

            if (table is null) return;

            var lastRow = table.Descendants<TableRow>().Last();

            // With no systems, the markers are blanked rather than left visible.
            if (systems is null || systems.Count == 0)
            {
                lastRow.FillTableCell("ЦелеваяПрограмма", "");
                lastRow.FillTableCell("ЦелеваяПрограммаОписание", "");
                return;
            }

            // Cloned before filling, so later rows start from the marker text.
            var template = (TableRow)lastRow.CloneNode(true);

            lastRow.FillTableCell("ЦелеваяПрограмма", SanitizeXmlText(systems[0].ProcessName));
            lastRow.FillTableCell("ЦелеваяПрограммаОписание", SanitizeXmlText(systems[0].Description));

            foreach (var system in systems.Skip(1))
            {
                var row = (TableRow)template.CloneNode(true);
                row.FillTableCell("ЦелеваяПрограмма", SanitizeXmlText(system.ProcessName));
                row.FillTableCell("ЦелеваяПрограммаОписание", SanitizeXmlText(system.Description));
                // Appended at the table end, so rows follow the systems' order.
                table.Append(row);
            }
        }

        #endregion

        #region BPMN + document cleanup + image helpers

        internal static void AddBpmnDiagram(
            WordprocessingDocument wordDoc,
            Body body,
            string? imageData)
        {
            if (imageData is null) return;

            // A data-URL prefix is dropped by taking the text after the first comma.
            var base64 = imageData.Contains(',') ? imageData.Split(',')[1] : imageData;
            // Decoded bytes never exceed the base64 length, so this buffer is always large enough;
            // invalid base64 just returns.
            var buffer = new Span<byte>(new byte[base64.Length]);
            if (!Convert.TryFromBase64String(base64, buffer, out var bytesWritten)) return;

            var blip = body.Descendants<Blip>().FirstOrDefault();
            if (blip?.Embed?.Value is null || wordDoc.MainDocumentPart is null) return;

            // The bytes overwrite the image part behind the first picture in the body, so the
            // template's picture keeps its place and size while its content changes;
            // FileMode.Create truncates the old data.
            var imagePart = (ImagePart)wordDoc.MainDocumentPart.GetPartById(blip.Embed!.Value!);
            using var stream = imagePart.GetStream(FileMode.Create);
            stream.Write(buffer.Slice(0, bytesWritten));
        }

        internal static void CleanupDocument(
            WordprocessingDocument doc,
            Body body,
            bool breakPages,
            bool numbersInPages)
        {
            if (doc.MainDocumentPart is null) return;

            if (!breakPages)
            {
                // Keeps the first four Break elements in document order and removes the rest;
                // ToList snapshots them before removal, as the tree changes while they are
                // removed.
                foreach (var page in body.Descendants<Break>().Skip(4).ToList())
                    page.Remove();
            }

            if (!numbersInPages)
            {
                // Requires at least one footer part, since First throws otherwise; the first
                // footer is replaced with an empty one.
                var footerPart = doc.MainDocumentPart.FooterParts.First();
                footerPart.Footer = new Footer();
            }

            doc.MainDocumentPart.AddSettingUpdateFieldsOnOpen();
        }

        /// <summary>
        /// Points the first picture inside element at a relationship id, such as one registered by
        /// AddImageToPart.
        /// </summary>
        internal static void UpdateBlipId(OpenXmlElement element, string? imageId)
        {
            var blip = element.Descendants<Blip>().FirstOrDefault();
            if (blip is not null) blip.Embed = imageId;
        }

        internal static void AddImageToPart(WordprocessingDocument wordDoc, byte[] imageBytes, string imageId)
        {
            if (wordDoc.MainDocumentPart is null) return;

            // The part is always registered as JPEG under the given id, whatever the bytes are.
            var imgPart = wordDoc.MainDocumentPart.AddImagePart(ImagePartType.Jpeg, imageId);
            using var s = imgPart.GetStream();
            s.Write(imageBytes, 0, imageBytes.Length);
        }

        #endregion

        #region Tree building + document functions

        internal static List<FlatStepItem> BuildFlatTreeFromMultipleLogs(
            List<TaskRecorderProjectLog> logs)
        {
            var tree = BuildTreeFromLogs(logs);
            var items = WriteStepsToList(tree);
            return items;
        }

        /// <summary>
        /// Actions with the same id share one node across all logs and keep the name from their
        /// first occurrence; a log with fewer than two actions adds nothing.
        /// </summary>
        internal static StepNode? BuildTreeFromLogs(List<TaskRecorderProjectLog> logs)
        {
            if (logs is null || !logs.Any())
                return null;

            var nodes = new Dictionary<Guid, StepNode>();

            StepNode GetOrCreate(Guid id, string name)
            {
                if (!nodes.TryGetValue(id, out var n))
                {
                    n = new StepNode { ActionId = id, ActionName = name };
                    nodes[id] = n;
                }
                return n;
            }

            foreach (var log in logs)
            {
                var actions = log.Nodes
                    .Where(n => n.Action is not null)
                    .Select(x => x.Action)
                    .ToList();

                // Each consecutive pair becomes an edge: logs A→B→C and A→D→C give A the next
                // steps [B, D] and give C the parents [B, D], so C has InDegree 2.
                for (int i = 0; i < actions.Count - 1; i++)
                {
                    var current = actions[i];
                    var next = actions[i + 1];

                    var cur = GetOrCreate(current.Id, current.Name);
                    var nxt = GetOrCreate(next.Id, next.Name);

                    if (!cur.NextSteps.Contains(nxt)) cur.NextSteps.Add(nxt);
                    if (!nxt.Parents.Contains(cur)) nxt.Parents.Add(cur);
                }
            }

            // Only the first parentless node found is returned, so nodes reachable only from other
            // roots are not walked; the result is null when there are no edges, or when every node
            // has a parent, as in a full cycle.
            var roots = nodes.Values.FirstOrDefault(n => n.InDegree == 0);
            return roots;
        }

        internal static List<FlatStepItem> WriteStepsToList(StepNode root)
        {
            var steps = new List<FlatStepItem>();
            if (root == null) return steps;

            var context = new DocumentContext();
            // Both sets and the pending list are shared across the whole recursion through ref.
            var printed = new HashSet<Guid>();
            var pending = new List<StepNode>();

            WriteRecursiveFlatSteps(
                node: root,
                steps: ref steps,
                printedActions: ref printed,
                context: context,
                inVariant: false,
                variantNumber: 0,
                pending: ref pending,
                isTopLevel: true
            );

            return steps;
        }

        /// <summary>
        /// Trace for the A/B/D/C graph: A prints with 0; B prints as "Вариант 1: B"; C is deferred;
        /// D prints as "Вариант 2: D"; then the top-level drain prints C with 0.
        /// </summary>
        internal static void WriteRecursiveFlatSteps(
            StepNode node,
            ref List<FlatStepItem> steps,
            ref HashSet<Guid> printedActions,
            DocumentContext context,
            bool inVariant,
            int variantNumber,
            ref List<StepNode> pending,
            bool isTopLevel,
            bool forcePrint = false)
        {
            // Checked first, so a node queued twice in pending, such as C reached from both B and
            // D, is emitted once.
            if (context.ProcessedActions.Contains(node.ActionId))
                return;

            // A merge node is deferred until the top-level drain, so it appears once, after all
            // its branches, instead of under the first branch that reaches it.
            if (!forcePrint && !printedActions.Contains(node.ActionId) && node.InDegree > 1)
            {
                pending.Add(node);
                return;
            }

            // Marked on entry, so a cycle back to this node stops here.
            context.ProcessedActions.Add(node.ActionId);

            if (!printedActions.Contains(node.ActionId))
            {
                steps.Add(new FlatStepItem
                {
                    ActionId = node.ActionId,
                    ActionName = node.ActionName,
                    VariantNumber = inVariant ? variantNumber : 0
                });
                printedActions.Add(node.ActionId);
            }

            foreach (var next in node.NextSteps)
            {
                // The counter is this call's own copy: each child of a branching node takes the
                // next number, continuing from the inherited one, so a nested fork inside variant
                // 1 numbers its children 2 and 3. A single child keeps the inherited number, so a
                // chain under a branch stays indented.
                if (node.NextSteps.Count > 1) variantNumber++;

                WriteRecursiveFlatSteps(
                    node: next,
                    steps: ref steps,
                    printedActions: ref printedActions,
                    context: context,
                    inVariant: variantNumber > 0,
                    variantNumber: variantNumber,
                    pending: ref pending,
                    isTopLevel: false,
                    forcePrint: false
                );
            }

            // Only top-level calls drain pending, and forced nodes are themselves top-level, so
            // merge nodes that they defer are drained in turn.
            if (isTopLevel && pending.Any())
            {
                // The list is copied and cleared first, because the recursive calls below may add
                // to pending while it is being iterated.
                var copy = new List<StepNode>(pending);
                pending.Clear();

                foreach (var pendNode in copy)
                {
                    WriteRecursiveFlatSteps(
                        node: pendNode,
                        steps: ref steps,
                        printedActions: ref printedActions,
                        context: context,
                        inVariant: false,
                        variantNumber: 0,
                        pending: ref pending,
                        isTopLevel: true,
                        forcePrint: true
                    );
                }
            }
        }

        #endregion
    }
}
