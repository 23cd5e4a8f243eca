/*
 * Deserializes the Visio masters list, where each master carries ids, names, a prompt, a
 * relationship reference and an icon string.
 */
using System.Xml.Serialization;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.Schema.Master;

[XmlRoot("Masters", Namespace = "http://schemas.microsoft.com/office/visio/2012/main")]
public class MasterData
{
    [XmlElement("Master")]
    public List<Master>? Masters { get; set; }
}

public class Master
{
    private string _name;

    [XmlAttribute(AttributeName = "ID")]
    public int ID { get; set; }

    [XmlAttribute(AttributeName = "NameU")]
    public string? NameU
    {
        get => _name;
        // NameU is stored lower-cased using the current culture, so comparisons against it need
        // lower-case input.
        set => _name = value!.ToLower();
    }

    [XmlAttribute(AttributeName = "Name")]
    public string? Name { get; set; }

    [XmlAttribute(AttributeName = "Prompt")]
    public string? Prompt { get; set; }

    [XmlElement("Rel")]
    public Relationship? Relationship { get; set; }

    [XmlElement("Icon")]
    public string? IcoBase64 { get; init; }
}
