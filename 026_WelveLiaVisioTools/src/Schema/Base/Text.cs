/*
 * Collects mixed XML text and child elements; Content joins only the text pieces and trims the
 * result.
 */
using System.Xml;
using System.Xml.Serialization;

namespace WelveLia.VisioTools.Schema.Base;

public class Text
{
    public string Content =>
        string.Join("", InnerContent.Where(c => c is string).Select(c => string.Concat(c))).Trim();

    [XmlAnyElement]
    [XmlText(typeof(string))]
    public List<object> InnerContent { get; set; } = [];
}
