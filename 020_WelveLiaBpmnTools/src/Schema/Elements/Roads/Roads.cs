using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Abstractions;
using WelveLia.BpmnTools.Schema.Elements.Activites;
using WelveLia.BpmnTools.Schema.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Elements.Roads;

/// <summary>
/// Represents <bpmn:participant>, a pool. A participantMultiplicity gives the multiplicity marker.
/// </summary>
public class Participant : AbstractParticipant, IBpmnElement, IMarkable
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlAttribute("processRef")] public string? ProcessRef { get; set; }
    public MarkerDefinition? Definition { get; set; }
    public string Type => "horizontalRoad";
    public List<NotationElementMarkerType> Markers =>
        Definition is ParticipantMultiplicityDefinition ? [NotationElementMarkerType.MultiplicityParticipants] : [];
}

/// <summary>
/// Represents <bpmn:laneSet> or <bpmn:childLaneSet>.
/// </summary>
public class LaneSet : IBpmnElement
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlElement("lane")] public List<Lane> Lanes { get; set; } = [];
    public string Type => "horizontalRoad";
}

/// <summary>
/// Represents <bpmn:lane>, drawn as a road nested in its pool.
/// </summary>
public class Lane : IBpmnElement
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlElement("flowNodeRef")] public List<string>? FlowNodeRefs { get; set; }
    [XmlElement("childLaneSet")] public List<LaneSet>? LaneSets { get; set; }
    public string Type => "horizontalRoad";
}
