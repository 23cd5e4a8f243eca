/*
 * Holds a subsection heading paragraph and the elements under it, and compares the heading with a
 * search text.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.OpenXMLTools.Models
{
    public class WordSubSection
    {
        public Paragraph Heading { get; set; }
        public List<OpenXmlElement> ContentElements { get; set; }
        public WordSubSection(Paragraph heading, List<OpenXmlElement> contentElements)
        {
            Heading = heading;
            ContentElements = contentElements;
        }

        public bool NameEquals(string findedText)
        {
            if (this == null || Heading == null) return false;
            // Spaces are removed and case is ignored on both sides, so "Intro duction" equals
            // "introduction".
            return Heading.InnerText.Replace(" ", "").ToLower() == findedText.Replace(" ", "").ToLower();
        }
    }
}
