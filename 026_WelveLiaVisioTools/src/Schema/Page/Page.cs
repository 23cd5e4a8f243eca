/*
 * Deserializes the pages list; each page exposes its name, its relationship, and a size read from
 * its page sheet.
 */
using System.Xml.Serialization;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.Schema.Page;

[XmlRoot("Pages", Namespace = "http://schemas.microsoft.com/office/visio/2012/main")]
public class PagesData
{
    [XmlElement("Page")]
    public List<Page>? Pages { get; set; }
}

public class Page
{
    [XmlAttribute("Name")]
    public string? Name { get; set; }

    [XmlElement("PageSheet")]
    public PageSheet? PageSheet { get; set; }

    // Computed properties that derive values from the UI Cells
    public double Width => PageSheet.GetCellValue<double>("PageWidth");
    /// <summary>
    /// Like Width, Height reads its page sheet cell with unit conversion and is 0 when the cell is
    /// missing.
    /// </summary>
    public double Height => PageSheet.GetCellValue<double>("PageHeight");

    [XmlElement("Rel")]
    public Relationship? Relationship { get; set; }
}
