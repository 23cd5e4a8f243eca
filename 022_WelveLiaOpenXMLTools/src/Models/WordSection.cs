/*
 * Pairs a section heading paragraph with its subsections; a plain data holder whose properties can
 * be reassigned.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.OpenXMLTools.Models
{
    public class WordSection
    {
        public Paragraph Heading { get; set; }
        public List<WordSubSection> SubSections { get; set; }
        public WordSection(Paragraph heading, List<WordSubSection> subSections)
        {
            Heading = heading;
            SubSections = subSections;
        }
    }
}
