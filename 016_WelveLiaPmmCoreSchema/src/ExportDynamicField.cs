/*
 * Describes one field of a dynamic table as XML attributes. The three flags carry
 * DefaultValue(false), so XmlSerializer omits them while false, and a missing attribute reads as
 * false.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

public class ExportDynamicField
{
    [XmlAttribute("name")] public string? Name { get; set; }

    [XmlAttribute("alias")] public string? Alias { get; set; }

    [XmlAttribute("isKey")]
    [DefaultValue(false)]
    public bool IsKey { get; set; }

    [XmlAttribute("isRequired")]
    [DefaultValue(false)]
    public bool IsRequired { get; set; }

    [XmlAttribute("isUnique")]
    [DefaultValue(false)]
    public bool IsUnique { get; set; }

    [XmlAttribute("type")] public string? Type { get; set; }
}
