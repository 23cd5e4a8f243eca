using System.Xml.Serialization;
using WelveLia.BpmnTools.Constants;

namespace WelveLia.BpmnTools.Schema.Extensions;

/// <summary>
/// Represents <bpmn:extensionElements>; only the Bizagi extensions are read.
/// </summary>
public class ExtensionElements
{
    [XmlElement("BizagiExtensions", Namespace = BpmnConstants.Schemas.Bizagi)] public BizagiExtensions? Bizagi { get; set; }
}

/// <summary>
/// Bizagi keeps the element colours as the bgColor and borderColor properties.
/// </summary>
public class BizagiExtensions
{
    [XmlArray("BizagiProperties", Namespace = BpmnConstants.Schemas.Bizagi)]
    [XmlArrayItem("BizagiProperty", Namespace = BpmnConstants.Schemas.Bizagi)]
    public List<BizagiProperty>? Properties { get; set; }

    public string? FillColor => Properties?.FirstOrDefault(p => p.Name == "bgColor")?.Value;
    public string? BorderColor => Properties?.FirstOrDefault(p => p.Name == "borderColor")?.Value;
}

public class BizagiProperty
{
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlAttribute("value")] public string? Value { get; set; }
}
