/*
 * Deserializes one page's shapes and connects, along with a page id that is not read from XML and
 * a page number derived from that id.
 */
using System.Xml.Serialization;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.Schema.Page;

[XmlRoot(ElementName = "PageContents", Namespace = "http://schemas.microsoft.com/office/visio/2012/main")]
public class PageContent
{
    [XmlIgnore]
    public string? PageId { get; set; }

    [XmlIgnore]
    public int PageNumber
    {
        get
        {
            // All digits in PageId are joined and parsed, so "page12" gives 12; an id with no
            // digits gives 0.
            return int.TryParse(new string(PageId.Where(char.IsDigit).ToArray()), out var num) ? num : 0;
        }
    }

    [XmlArray(ElementName = "Shapes"), XmlArrayItem(ElementName = "Shape")]
    public List<Shape>? Shapes { get; set; }

    [XmlArray(ElementName = "Connects"), XmlArrayItem(ElementName = "Connect")]
    public List<Connect>? Connects { get; set; }
}
