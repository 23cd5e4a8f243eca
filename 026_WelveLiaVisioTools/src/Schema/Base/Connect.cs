/*
 * Describes one Connect element that links a sheet and cell on one side to a sheet and cell on the
 * other, plus extra id, text and type properties that carry no XML attribute mapping.
 */
using System.Xml.Serialization;

namespace WelveLia.VisioTools.Schema.Base;

public class Connect
{
    [XmlAttribute(AttributeName = "FromSheet")]
    public long FromSheet { get; set; }
    [XmlAttribute(AttributeName = "FromCell")]
    public string? FromCell { get; set; }
    [XmlAttribute(AttributeName = "FromPart")]
    public int FromPart { get; set; }

    [XmlAttribute(AttributeName = "ToSheet")]
    public long ToSheet { get; set; }
    [XmlAttribute(AttributeName = "ToCell")]
    public string? ToCell { get; set; }
    [XmlAttribute(AttributeName = "ToPart")]
    public int ToPart { get; set; }

    /// <summary>
    /// Unlike the properties above, these have no XmlAttribute, so they are not read from the
    /// Connect element's attributes.
    /// </summary>
    public int FromShapeId { get; set; }
    public int ToShapeId { get; set; }
    public int ConnectionFromPointId { get; set; }
    public int ConnectionToPointId { get; set; }

    public string? Text { get; set; }
    public double TextPosition { get; set; }

    public string? Type { get; set; }
    public ConnectType ConnectType { get; set; }
}
