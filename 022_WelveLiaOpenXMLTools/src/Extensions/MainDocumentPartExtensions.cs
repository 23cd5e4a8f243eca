/*
 * Extension methods that build WordprocessingML content in a main document part or its body. They
 * can add a centred PAGE field to the first header or footer part, or build bulleted lists, either
 * from new numbering definitions or from indentation alone. They can also set the flag that asks
 * for fields to be updated on open, and append styled or indented paragraphs to the end of the
 * body. Methods that return Result run their work inside ExceptionInterceptor.Use, while the
 * others act directly. When a header or footer part has to be created, AddReferenceToSections
 * links it into every section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.OpenXMLTools.Enums;
using WelveLia.OpenXMLTools.Helpers;
using WelveLia.OpenXMLTools.Helpers.Exceptions;
using WelveLia.OpenXMLTools.Models.Results;
using Microsoft.Extensions.Localization;

namespace WelveLia.OpenXMLTools.Extensions {
    public static class MainDocumentPartExtensions {

        /// <summary>
        /// The same centred paragraph goes into the header or the footer, depending on
        /// numberPosition; a value that matches neither case builds the paragraph and then discards
        /// it.
        /// </summary>
        public static Result AddNumbersPageFooter(this MainDocumentPart mainPart, PageNumberPosition numberPosition) {
            return ExceptionInterceptor.Use(() => {
                if (mainPart is null) {
                    throw new Exception("DocumentFormat.OpenXml.Wordprocessing.MainDocumentPart is null");
                }

                // With the PAGE field code, the current page number is rendered where the field
                // sits whenever fields are calculated.
                var docField = new SimpleField {
                    Instruction = "PAGE" // Specifies the PAGE field.
                };

                var paraProps = new ParagraphProperties();
                var run = new Run(docField);

                var para = new Paragraph(paraProps, run);
                // paraProps is already attached, so AddJustification sets the Justification on it
                // rather than creating new properties.
                para.AddJustification(JustificationEnum.Center);

                switch (numberPosition) {
                    case PageNumberPosition.Header:
                        // Only the first existing header part is used; the references that already
                        // point to it are left as they are, so this branch adds no new reference.
                        var headerPart = mainPart.HeaderParts.FirstOrDefault();
                        if (headerPart is null) {
                            headerPart = mainPart.AddNewPart<HeaderPart>();
                            // A newly added part is not shown until a section references it; the
                            // Default type makes it the header for the ordinary pages of each
                            // section.
                            AddReferenceToSections(mainPart, new HeaderReference {
                                Type = HeaderFooterValues.Default,
                                Id = mainPart.GetIdOfPart(headerPart)
                            });
                        }

                        var newHeader = new Header(para);
                        // Assigning a new Header replaces the part's whole content, so anything
                        // previously in that header is lost and only the page number remains.
                        headerPart.Header = newHeader;
                        break;
                    case PageNumberPosition.Footer:
                        var footerPart = mainPart.FooterParts.FirstOrDefault();
                        if (footerPart is null) {
                            footerPart = mainPart.AddNewPart<FooterPart>();
                            AddReferenceToSections(mainPart, new FooterReference {
                                Type = HeaderFooterValues.Default,
                                Id = mainPart.GetIdOfPart(footerPart)
                            });
                        }

                        // Create a footer object that contains a paragraph object.
                        var newFooter = new Footer(para);
                        // As with the header, any previous footer content is replaced.
                        footerPart.Footer = newFooter;
                        break;
                }
            });
        }

        /// <summary>
        /// Appends one bullet paragraph per string to the end of the body; all of them share one
        /// new abstract numbering definition and one new numbering instance created by this call.
        /// </summary>
        public static Result AddBulletList(this MainDocumentPart mainPart, IEnumerable<string> strings) {
            return ExceptionInterceptor.Use(() => {
                var runs = ListOfStringToRunList(strings);
                var part = mainPart.NumberingDefinitionsPart;
                if (part is null) {
                    // The relationship id is made unique with the current tick count; an empty
                    // Numbering root is saved into the new part so part.Numbering can be used
                    // below.
                    part = mainPart.AddNewPart<NumberingDefinitionsPart>("NumberingDefinitionsPart" + DateTime.Now.Ticks);
                    var stylePartGenerate = new Numbering();
                    stylePartGenerate.Save(part);
                }

                // The id comes from the count of definitions, not from the largest existing id:
                // with two AbstractNum elements present, the new one gets id 3.
                var numberId = part.Numbering.Elements<AbstractNum>().Count() + 1;
                // A single level, index 0, that uses the bullet number format with the given
                // character as its level text.
                var abstractNum1 =
                    new Level(
                        new NumberingFormat {
                            Val = NumberFormatValues.Bullet
                        },
                        new LevelText {
                            Val = "·"
                        }) {
                        LevelIndex = 0
                    }

                        ;

                var abstractLevel = 0;
                var abstractNum = new AbstractNum(abstractNum1) {
                    AbstractNumberId = numberId
                };

                // Inserting after the last AbstractNum, rather than appending, keeps every
                // AbstractNum ahead of the NumberingInstance elements, which is the order the
                // numbering schema requires.
                if (numberId == 1)
                    part.Numbering.Append(abstractNum);
                else {
                    var lastNum = part.Numbering.Elements<AbstractNum>().Last();
                    part.Numbering.InsertAfter(abstractNum, lastNum);
                }

                // The instance id is also count plus one and points back to numberId; the
                // paragraphs below refer to this instance id, not to the abstract id.
                var abstractNumId = part.Numbering.Elements<NumberingInstance>().Count() + 1;
                var template =
                    new NumberingInstance(
                        new AbstractNumId {
                            Val = numberId
                        })
                        {
                            NumberID = abstractNumId
                        }

                    ;

                if (abstractNumId == 1)
                    part.Numbering.Append(template);
                else {
                    var lastNumberingInstance = part.Numbering.Elements<NumberingInstance>().Last();
                    part.Numbering.InsertAfter(template, lastNumberingInstance);
                }

                var wordBody = mainPart.Document.Body;
                foreach (var run in runs) {
                    // Indentation is in twentieths of a point: the text starts 1500 from the left
                    // and the bullet hangs 360 back. After "0" removes the gap between items, and
                    // the Symbol font applies to the paragraph mark.
                    var paragraph = new Paragraph(
                        new ParagraphProperties(
                            new NumberingProperties(new NumberingLevelReference { Val = abstractLevel }, new NumberingId { Val = abstractNumId }),
                            new SpacingBetweenLines { After = "0" },
                            new Indentation { Left = "1500", Hanging = "360" },
                            new ParagraphMarkRunProperties(new RunFonts { Ascii = "Symbol", HighAnsi = "Symbol" })));
                    paragraph.AppendChild<Run>(run);
                    wordBody!.AppendChild<Paragraph>(paragraph);
                }
            });
        }

        /// <summary>
        /// Turns on UpdateFieldsOnOpen so that fields such as PAGE are recalculated when the
        /// document opens; it uses the first DocumentSettingsPart found.
        /// </summary>
        public static Result AddSettingUpdateFieldsOnOpen(this MainDocumentPart mainPart) {
            return ExceptionInterceptor.Use(() => {
                var mainDocumentPart = mainPart.GetPartsOfType<DocumentSettingsPart>().FirstOrDefault();
                var updateFields = new UpdateFieldsOnOpen {
                    Val = new OnOffValue(true)
                };

                mainDocumentPart.Settings.PrependChild(updateFields);
                // Save writes the changed settings back to the part so the flag persists.
                mainDocumentPart.Settings.Save();
            });
        }

        /// <summary>
        /// Appends a single-run paragraph with paragraph style id "3" to the end of the body;
        /// unlike AddSection_3, it returns nothing.
        /// </summary>
        public static void AddMessageParagraph(this Body wordBody, string message) {
            var paragraph = new Paragraph();
            paragraph.ParagraphProperties = new ParagraphProperties();
            paragraph.ParagraphProperties.ParagraphStyleId = new ParagraphStyleId() { Val = "3" };
            var run = new Run();
            var text = new Text {
                Text = message
            };
            run.Append(text);
            paragraph.Append(run);
            wordBody.AppendChild(paragraph);
        }

        public static Result AddSection_3(this Body wordBody, string innerText, bool isLinkProcess, IStringLocalizer localizer) {
            return ExceptionInterceptor.Use(() => {
                var paragraph = new Paragraph();
                paragraph.ParagraphProperties = new ParagraphProperties();
                paragraph.ParagraphProperties.ParagraphStyleId = new ParagraphStyleId() { Val = "3" };
                var run = new Run();
                var text = new Text {
                    Text = innerText
                };
                run.Append(text);
                // The localized "LinkToProcess" text goes into the same run as a second Text
                // element, so innerText "Sales" comes out as "Sales (label)", with the localized
                // label in the parentheses.
                if (isLinkProcess) {
                    var linkMessage = new Text {
                        Text = $" ({localizer["LinkToProcess"]})"
                    };
                    run.Append(linkMessage);
                }

                paragraph.Append(run);
                wordBody.AppendChild(paragraph);
            });
        }

        /// <summary>
        /// The outline level equals level, and the left indent is 400 per level: level 2 gives
        /// OutlineLevel 2 and Left "800". The text is the number, one space and the title, so "1.2"
        /// and "Scope" give "1.2 Scope".
        /// </summary>
        public static void AddProcessHierarchySection(this Body wordBody, string processNumber, string processTitle, int level) {
            var paragraph = new Paragraph();
            paragraph.ParagraphProperties = new ParagraphProperties() {
                OutlineLevel = new OutlineLevel() { Val = level },
                Indentation = new Indentation() { Left = (level * 400).ToString() },
                SpacingBetweenLines = new SpacingBetweenLines() {
                    Before = "80",
                    After = "40"
                }
            };

            var run = new Run();
            run.Append(new Text(processNumber + " " + processTitle));
            paragraph.Append(run);
            wordBody.AppendChild(paragraph);
        }

        #region Private methods
        /// <summary>
        /// Each string becomes its own Run holding one Text, in input order; empty input gives an
        /// empty list, so AddBulletList then appends no paragraphs but still adds its numbering
        /// definitions.
        /// </summary>
        private static List<Run> ListOfStringToRunList(IEnumerable<string> sentences) {
            var toReturn = new List<Run>();
            foreach (var sentence in sentences) {
                var run = new Run();
                run.AppendChild(new Text(sentence));
                toReturn.Add(run);
            }

            return toReturn;
        }

        /// <summary>
        /// Puts a copy of the reference at the start of every section, adding a section if the
        /// body has none.
        /// </summary>
        private static void AddReferenceToSections(MainDocumentPart mainPart, OpenXmlElement reference) {
            var body = mainPart.Document.Body!;
            var sections = body.Descendants<SectionProperties>().ToList();
            if (sections.Count == 0) {
                // When the body has no section properties, a new one is appended as its last child
                // and receives the reference.
                sections.Add(body.AppendChild(new SectionProperties()));
            }

            foreach (var section in sections) {
                // Each section needs its own clone, because an element can have only one parent;
                // prepending places the reference ahead of the other section properties, where the
                // schema expects header and footer references.
                section.PrependChild(reference.CloneNode(true));
            }
        }

        /// <summary>
        /// Makes a list from indentation alone, with no numbering or bullet character: level 3
        /// gives Left "1200", with 40 before and 20 after each item.
        /// </summary>
        public static void AddBulletList(this MainDocumentPart mainPart, List<string> items, int level) {
            // Get the main document body (where content is added)
            var wordBody = mainPart.Document.Body;

            foreach (var item in items) {
                // Create an indented paragraph
                var para = new Paragraph {
                    ParagraphProperties = new ParagraphProperties {
                        Indentation = new Indentation() { Left = (level * 400).ToString() },
                        SpacingBetweenLines = new SpacingBetweenLines() {
                            Before = "40",
                            After = "20"
                        }
                    }
                };

                // Add the text of the bullet point
                var run = new Run();
                run.Append(new Text(item));
                para.Append(run);

                // Append the paragraph to the document
                wordBody.AppendChild(para);
            }
        }
        #endregion
    }
}
