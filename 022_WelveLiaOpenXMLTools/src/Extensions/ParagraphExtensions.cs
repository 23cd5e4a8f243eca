/*
 * Paragraph extensions that set justification and line spacing in a paragraph's properties,
 * creating those properties when missing, and that test a paragraph's style id against a section
 * level. Each method runs its work through ExceptionInterceptor.Use and returns the result of that
 * call.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.OpenXMLTools.Enums;
using WelveLia.OpenXMLTools.Helpers;
using WelveLia.OpenXMLTools.Helpers.Exceptions;
using WelveLia.OpenXMLTools.Models.Results;

namespace WelveLia.OpenXMLTools.Extensions {
    public static class ParagraphExtensions {

        public static Result AddJustification(this Paragraph paragraph, JustificationEnum currentJustification) {
            return ExceptionInterceptor.Use(() => {
                if (paragraph is null) {
                    throw new Exception("DocumentFormat.OpenXml.Wordprocessing.Paragraph is null");
                }

                // Creates the properties first so the justification has a parent to be set on.
                if (paragraph.ParagraphProperties is null) {
                    paragraph.ParagraphProperties = new ParagraphProperties();
                }

                var paragraphPropertyes = paragraph.ParagraphProperties;
                Justification toReturn = null;
                // An enum value that matches no case leaves toReturn null, and assigning null then
                // clears any justification already set.
                switch (currentJustification) {
                    case JustificationEnum.Left:
                        toReturn = DocumentHelper.GetLeftJustification();
                        break;
                    case JustificationEnum.Center:
                        toReturn = DocumentHelper.GetCenterJustification();
                        break;
                    case JustificationEnum.Right:
                        toReturn = DocumentHelper.GetRightJustification();
                        break;
                }
                paragraphPropertyes.Justification = toReturn;
            });
        }

        public static Result AddSpacingBetweenLines(this Paragraph paragraph, int? spacingAfter = null, int? spacingBefore = null) {
            return ExceptionInterceptor.Use(() => {
                if (paragraph is null) {
                    throw new Exception("DocumentFormat.OpenXml.Wordprocessing.Paragraph is null");
                }

                // An omitted value is left out rather than written as an empty attribute.
                var toReturn = new SpacingBetweenLines();
                if (spacingAfter.HasValue) {
                    toReturn.After = spacingAfter.Value.ToString();
                }
                if (spacingBefore.HasValue) {
                    toReturn.Before = spacingBefore.Value.ToString();
                }

                if (paragraph.ParagraphProperties is null) {
                    paragraph.ParagraphProperties = new ParagraphProperties();
                }
                // This replaces any existing spacing element, so calling with spacingAfter 120
                // alone gives After "120" and drops any Before that was set earlier.
                paragraph.ParagraphProperties.SpacingBetweenLines = toReturn;
            });
        }

        public static DataResult<bool> LevelSectionEquals(this Paragraph paragraph, SectionLevel level) {
            return ExceptionInterceptor.Use(() => {
                // A substring test of the style id against the level's integer value as text: a
                // level whose value is 3 matches both style id "3" and "Heading3".
                return paragraph.ParagraphProperties.ParagraphStyleId.Val.Value.Contains(Convert.ToInt32(level).ToString());
            });
        }
    }
}
