/*
 * Reads the id attribute in the Office relationships namespace into Id.
 */
using System.Xml.Serialization;

namespace WelveLia.VisioTools.Schema.Base;

public class Relationship
{
    [XmlAttribute("id", Namespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships")]
    public string? Id { get; set; }
}
