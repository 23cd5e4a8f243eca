/*
 * Names a table and lists its fields as repeated field child elements with no wrapper element.
 */
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

public class ExportDynamicTable
{
    [XmlAttribute("name")] public string? Name { get; set; }

    [XmlElement("field")] public List<ExportDynamicField>? Fields { get; set; }
}
