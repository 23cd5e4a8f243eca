/*
 * Base for a connection between two elements named by the sourceRef and targetRef ids. Each
 * conditionExpression child becomes one string in the list.
 */
using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Interfaces;

namespace WelveLia.BpmnTools.Schema.Abstractions;

/// <summary>
/// Represents the <bpmn:sequenceFlow></bpmn:sequenceFlow>
/// </summary>
public abstract class AbstractFlow : IFlow
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlAttribute("sourceRef")] public string SourceRef { get; set; }
    [XmlAttribute("targetRef")] public string TargetRef { get; set; }
    [XmlElement("conditionExpression")] public List<string>? ConditionExpressions { get; set; }

    /// <summary>
    /// Subclasses may override this; plain flows report solid.
    /// </summary>
    public virtual string Type => "solid";
}
