using System.Xml.Serialization;
using WelveLia.BpmnTools.Constants;
using WelveLia.BpmnTools.Schema.Abstractions;
using WelveLia.BpmnTools.Schema.Elements.Flows;
using WelveLia.BpmnTools.Schema.Elements.Roads;
using WelveLia.BpmnTools.Schema.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Elements;

/// <summary>
/// Represents the root <bpmn:definitions>.
/// </summary>
[XmlRoot("definitions", Namespace = BpmnConstants.Schemas.Model)]
public class Definitions
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("exporter")] public string? Exporter { get; set; }

    /// <summary>
    /// Business Studio writes its name into the exporter attribute.
    /// </summary>
    public bool IsBusinessStudio => Exporter?.Contains("Business Studio", StringComparison.OrdinalIgnoreCase) == true;

    [XmlElement("collaboration")] public Collaboration? Collaboration { get; set; }
    [XmlElement("process")] public List<Process> Processes { get; set; } = [];
    [XmlElement("category")] public List<Category> Categories { get; set; } = [];
    [XmlElement("BPMNDiagram", Namespace = BpmnConstants.Schemas.BpmnDI)] public List<BPMNDiagram> BPMNDiagrams { get; set; } = [];
}

public class Collaboration
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlElement("participant")] public List<Participant> Participants { get; set; } = [];
    [XmlElement("messageFlow")] public List<MessageFlow> MessageFlows { get; set; } = [];
    [XmlElement("group")] public List<Group> Groups { get; set; } = [];
    [XmlElement("association")] public List<Association> Associations { get; set; } = [];
    [XmlElement("textAnnotation")] public List<TextAnnotation> TextAnnotations { get; set; } = [];
}

/// <summary>
/// Represents <bpmn:process>.
/// </summary>
public class Process : AbstractProcess
{
}

public class Category
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlElement("categoryValue")] public CategoryValue? CategoryValue { get; set; }
}

public class CategoryValue
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("value")] public string? Value { get; set; }
}

public class TextAnnotation
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlElement("text")] public string? Text { get; set; }
}

/// <summary>
/// A text annotation joined by an association to the element it is keyed under.
/// </summary>
public record TextCallout(string TextAnnotationId, string? Text, string AssociationId, List<string> ParentChain);

public class Property
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
}

public class DataObject
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("isCollection")] public bool IsCollection { get; set; }
}

/// <summary>
/// Represents <bpmn:dataObjectReference>; IsCollection is copied from the referenced data object.
/// </summary>
public class DataObjectRef : IBpmnElement, IMarkable
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlAttribute("dataObjectRef")] public string? DataObjectRefId { get; set; }
    [XmlIgnore] public bool IsCollection { get; set; }
    public string Type => "dataObject";
    public List<NotationElementMarkerType> Markers => IsCollection ? [NotationElementMarkerType.Collection] : [];
}

/// <summary>
/// Represents <bpmn:dataStoreReference>.
/// </summary>
public class DataStoreRef : IBpmnElement
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    public string Type => "dataStorage";
}
