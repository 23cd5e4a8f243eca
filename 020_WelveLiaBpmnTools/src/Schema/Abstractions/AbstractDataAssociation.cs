using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Interfaces;

namespace WelveLia.BpmnTools.Schema.Abstractions;

/// <summary>
/// Represents <bpmn:dataInputAssociation> or <bpmn:dataOutputAssociation>. The XML holds only the
/// far end as a child element; the importer sets the owning element's end.
/// </summary>
public abstract class AbstractDataAssociation : IFlow
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlElement("sourceRef")] public string? SourceRef { get; set; }
    [XmlElement("targetRef")] public string? TargetRef { get; set; }
    public string Type => "dotted";
}
