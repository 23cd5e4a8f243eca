/*
 * Serializable record for a callout shape that implements IShape, carrying lock state, position,
 * size, text, an optional group and the names of referenced property templates.
 */
using WelveLia.Shared.Interfaces;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

public record ExportCallout : IShape
{
    [XmlAttribute("locked")]
    public bool Locked { get; set; }

    [XmlAttribute("x")]
    public double X { get; set; }

    [XmlAttribute("y")]
    public double Y { get; set; }

    [XmlAttribute("width")]
    public double Width { get; set; }

    [XmlAttribute("height")]
    public double Height { get; set; }

    [XmlAttribute("value")]
    public string Value { get; set; }

    [XmlAttribute("group_id")]
    [DefaultValue(null)]
    public string GroupId { get; set; }

    /// <summary>
    /// XmlArray wraps the names in one propertyTemplateRef element, with each name written as its
    /// own child element.
    /// </summary>
    [XmlArray("propertyTemplateRef")]
    public List<string> PropertyTemplateNames { get; set; }

    /// <summary>
    /// With no XML attribute, the serializer writes this as a child element named Type, not as an
    /// attribute.
    /// </summary>
    public int? Type { get; set; }
}
