/*
 * Base for process and sub-process elements mapped by XmlSerializer. It holds the process
 * attributes and child elements: tasks, gateways, events, nested processes, flows, lanes,
 * annotations and data objects. Lists tagged with XmlElement take each repeated child of that name
 * as one entry. The Markers getter turns the loop Definition into the symbols to draw.
 */
using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Elements;
using WelveLia.BpmnTools.Schema.Elements.Activites;
using WelveLia.BpmnTools.Schema.Elements.Flows;
using WelveLia.BpmnTools.Schema.Elements.IOSpecification;
using WelveLia.BpmnTools.Schema.Elements.Roads;
using WelveLia.BpmnTools.Schema.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Abstractions;

/// <summary>
/// Represents the abstract property <bpmn:process>.
/// </summary>
public abstract class AbstractProcess : IProcess, IBpmnElement, IDataAssociation, IMarkable
{
    /// <summary>
    /// Default drawing size of 80 by 40 for processes.
    /// </summary>
    public static readonly Size DefaultSize = new Size(80, 40);

    /// <summary>
    /// XmlIgnore keeps this display type out of the XML; subclasses may override the task default.
    /// </summary>
    [XmlIgnore] public virtual string Type => "task";

    [XmlAttribute(AttributeName = "id")] public string? Id { get; set; }
    [XmlAttribute(AttributeName = "name")] public string? Name { get; set; }

    [XmlAttribute(AttributeName = "isExecutable")] public bool IsExecutable { get; set; }
    [XmlAttribute(AttributeName = "triggeredByEvent")] public bool TriggeredByEvent { get; set; }
    public List<Property>? Properties { get; set; }
    public List<AbstractDataAssociation>? DataAssociations { get; set; }

    /// <summary>
    /// Nested processes make the model recursive, so a process can contain sub-processes of the
    /// same base type.
    /// </summary>
    public List<AbstractProcess>? Processes { get; set; }
    public List<AbstractTask>? Tasks { get; set; }
    public List<AbstractGateway>? Gateways { get; set; }
    public List<AbstractEvent>? Events { get; set; }

    public List<Group>? Groups { get; set; }

    [XmlElement("association")] public List<Association>? Associations { get; set; }

    [XmlElement("textAnnotation")] public List<TextAnnotation>? TextAnnotations { get; set; }
    [XmlElement("sequenceFlow")] public List<SequenceAbstractFlow>? SequenceFlows { get; set; }
    [XmlElement("laneSet")] public LaneSet? LaneSet { get; set; }

    [XmlElement("dataStoreReference")] public List<DataStoreRef>? DataStoreRefs { get; set; }

    [XmlElement("dataObject")] public List<DataObject>? DataObjects { get; set; }

    [XmlElement("dataObjectReference")] public List<DataObjectRef>? DataObjectRefs { get; set; }
    [XmlElement("ioSpecification")] public InputOutputSpecification? InputOutputSpecification { get; set; }

    public MarkerDefinition Definition { get; set; }

    public virtual List<NotationElementMarkerType> Markers
    {
        // Arm order matters. The guarded arm catches parallel multi-instance first, so a
        // multi-instance definition with IsSequential true falls to the sequential arm. A null or
        // any other definition gives an empty list.
        get => Definition switch
        {
            MultiInstanceLoopDefinition d when !d.IsSequential => [NotationElementMarkerType.ParallelMultiInstance],
            MultiInstanceLoopDefinition => [NotationElementMarkerType.SequentialMultiInstance],
            StandardLoopDefinition => [NotationElementMarkerType.Loop],
            _ => []
        };
    }
}
