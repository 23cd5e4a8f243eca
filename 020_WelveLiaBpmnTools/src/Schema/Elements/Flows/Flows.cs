using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Abstractions;

namespace WelveLia.BpmnTools.Schema.Elements.Flows;

/// <summary>
/// Represents <bpmn:sequenceFlow>.
/// </summary>
public class SequenceAbstractFlow : AbstractFlow
{
}

/// <summary>
/// Represents <bpmn:messageFlow>, drawn dashed.
/// </summary>
public class MessageFlow : AbstractFlow
{
    public override string Type => "dashed";
}

/// <summary>
/// Represents <bpmn:association>.
/// </summary>
public class Association
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("sourceRef")] public string? SourceRef { get; set; }
    [XmlAttribute("targetRef")] public string? TargetRef { get; set; }
}

public class DataInputAssociation : AbstractDataAssociation
{
}

public class DataOutputAssociation : AbstractDataAssociation
{
}
