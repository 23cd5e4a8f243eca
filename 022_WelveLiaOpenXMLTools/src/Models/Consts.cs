/*
 * Constant strings grouped in nested classes: exception messages that ExceptionInterceptor turns
 * into result errors, a field instruction name and a paragraph style id. Being internal, they are
 * visible only inside this assembly.
 */
namespace WelveLia.OpenXMLTools.Models
{
    internal class Consts
    {
        public class ExceptionMessages
        {
            public const string BODY_IS_NULL = "DocumentFormat.OpenXml.Wordprocessing.Body is null";
            public const string TABLE_IS_NULL = "DocumentFormat.OpenXml.Wordprocessing.Table is null";
            public const string PARAGRAPH_IS_NULL = "DocumentFormat.OpenXml.Wordprocessing.Paragraph is null";
            public const string MAIN_DOCUMENT_IS_NULL = "DocumentFormat.OpenXml.Wordprocessing.MainDocumentPart is null";
        }

        public class SimpleFieldInstructions
        {
            public const string PAGE = "PAGE";
        }

        public class ParagraphStyleIdVals
        {
            public const string FOOTER = "Footer";
        }
    }
}
