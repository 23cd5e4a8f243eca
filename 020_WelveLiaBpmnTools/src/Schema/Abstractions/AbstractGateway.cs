/*
 * Base for BPMN gateways mapped by XmlSerializer. The XmlInclude list names the five concrete
 * gateway classes so the serializer can handle them when they are typed as this base. Unlike
 * events and tasks, a gateway keeps every incoming and outgoing flow id, because each repeated
 * incoming or outgoing child becomes one list entry.
 */
using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Elements.Gateways;
using WelveLia.BpmnTools.Schema.Extensions;
using WelveLia.BpmnTools.Schema.Interfaces;

namespace WelveLia.BpmnTools.Schema.Abstractions;

/// <summary>
/// Represents the <bpmn:exclusieGateway>, <bpmn:inclusiveGateway>, <bpmn:complexGateway>, <bpmn:eventBasedGateway> or <bpmn:parallelGateway></bpmn:*Gateway>
/// </summary>
[XmlInclude(typeof(ExclusiveGateway))]
[XmlInclude(typeof(InclusiveGateway))]
[XmlInclude(typeof(ComplexGateway))]
[XmlInclude(typeof(EventBasedGateway))]
[XmlInclude(typeof(ParallelGateway))]
public abstract class AbstractGateway : INode, IBpmnElement, IBpmnElementWithExtensions
{
    /// <summary>
    /// Default drawing size of 48 by 48 for gateways.
    /// </summary>
    public static readonly Size DefaultSize = new Size(48, 48);

    public abstract string Type { get; }

    [XmlAttribute(AttributeName = "id")] public string? Id { get; set; }
    [XmlAttribute(AttributeName = "name")] public string? Name { get; set; }

    [XmlElement("extensionElements")] public ExtensionElements? Extensions { get; set; }

    [XmlAttribute("default")] public string? Default { get; set; }
    [XmlElement("incoming")] public List<string>? Incoming { get; set; }
    [XmlElement("outgoing")] public List<string>? Outgoing { get; set; }
}
