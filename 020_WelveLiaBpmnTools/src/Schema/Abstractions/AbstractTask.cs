/*
 * Base for BPMN task elements mapped by XmlSerializer, with subclasses supplying Type. Id, name,
 * extensions and single incoming and outgoing flow ids come from XML, and Definition drives the
 * Markers getter. The marker mapping matches the one for processes but is not virtual here, so
 * subclasses cannot override it.
 */
using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Elements.Activites;
using WelveLia.BpmnTools.Schema.Elements.IOSpecification;
using WelveLia.BpmnTools.Schema.Extensions;
using WelveLia.BpmnTools.Schema.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Abstractions;

/// <summary>
/// Represents the <bpmn:manualTask> or <bpmn:scriptTask> or <bpmn:serviceTask> or <bpmn:task> or <bpmn:userTask>
/// or <bpmn:businessRuleTask> or <bpmn:receiveTask> or <bpmn:sendTask></bpmn:*Task>
/// </summary>
public abstract class AbstractTask : INode, IBpmnElement, IDataAssociation, IMarkable, IBpmnElementWithExtensions
{
    /// <summary>
    /// Default drawing size of 24 by 24 for tasks.
    /// </summary>
    public static readonly Size DefaultSize = new Size(24, 24);

    public abstract string Type { get; }

    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }

    [XmlElement("extensionElements")] public ExtensionElements? Extensions { get; set; }
    [XmlElement("incoming")] public string? Incoming { get; set; }
    [XmlElement("outgoing")] public string? Outgoing { get; set; }

    [XmlAttribute("default")] public string? Default { get; set; }
    public List<AbstractDataAssociation>? DataAssociations { get; set; }
    [XmlElement("ioSpecification")] public InputOutputSpecification? InputOutputSpecification { get; set; }

    public MarkerDefinition Definition { get; set; }

    public List<NotationElementMarkerType> Markers
    {
        // A new list is built on every read, so adding to the result never changes the task. For
        // example, a StandardLoopDefinition yields only Loop, and no definition gives an empty
        // list.
        get => Definition switch
        {
            MultiInstanceLoopDefinition d when !d.IsSequential => [NotationElementMarkerType.ParallelMultiInstance],
            MultiInstanceLoopDefinition => [NotationElementMarkerType.SequentialMultiInstance],
            StandardLoopDefinition => [NotationElementMarkerType.Loop],
            _ => []
        };
    }
}
