/*
 * Factories for fresh Open XML elements (a page break and left, center or right justification)
 * plus a typed deep clone; each call returns a new element so it can be attached to its own
 * parent.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.OpenXMLTools.Helpers
{
    public static class DocumentHelper
    {
        public static Break GetPageBreak()
        {
            return new Break
            {
                Type = BreakValues.Page
            };
        }

        public static Justification GetLeftJustification()
        {
            return new Justification
            {
                Val = JustificationValues.Left
            };
        }

        public static Justification GetCenterJustification()
        {
            return new Justification
            {
                Val = JustificationValues.Center
            };
        }

        public static Justification GetRightJustification()
        {
            return new Justification
            {
                Val = JustificationValues.Right
            };
        }


        public static T? Clone<T>(T element) where T : class
        {
            // T must be an Open XML element at run time; otherwise the cast yields null and
            // CloneNode throws.
            return (element as OpenXmlElement).CloneNode(deep: true) as T;
        }
    }
}
