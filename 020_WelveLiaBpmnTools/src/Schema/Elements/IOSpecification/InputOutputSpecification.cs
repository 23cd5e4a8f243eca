using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Elements.IOSpecification;

/// <summary>
/// Represents <bpmn:ioSpecification>.
/// </summary>
public class InputOutputSpecification
{
    [XmlElement("dataInput")] public List<DataInput> DataInputs { get; set; } = [];
    [XmlElement("dataOutput")] public List<DataOutput> DataOutputs { get; set; } = [];
}

public abstract class DataItem : IBpmnElement, IMarkable
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlAttribute("isCollection")] public bool IsCollection { get; set; }
    public abstract string Type { get; }
    public List<NotationElementMarkerType> Markers => IsCollection ? [NotationElementMarkerType.Collection] : [];
}

public class DataInput : DataItem
{
    public override string Type => "inputData";
}

public class DataOutput : DataItem
{
    public override string Type => "outputData";
}
