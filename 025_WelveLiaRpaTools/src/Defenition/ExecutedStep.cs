/*
 * Describes one script step as XML for XmlSerializer, forming a tree. Each step owns child steps
 * under Childs and its settings under PropertyValues, and it points to its parent through a RefId.
 */
using System.Xml.Serialization;

namespace WelveLia.RpaTools.Defenition;

public class ExecutedStep
{
    /// <summary>
    /// This Id and RefId.Ref share the data contract serialization namespace. ScriptBuilder fills a
    /// child's Ref with the parent's Id text, not with its Guid.
    /// </summary>
    [XmlAttribute(AttributeName = "Id", Namespace = "http://schemas.microsoft.com/2003/10/Serialization/")]
    public string Id { get; set; }

    [XmlAttribute("type", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
    public string Type { get; set; }

    [XmlElement(ElementName = "Id")]
    public Guid Guid { get; set; }

    [XmlElement(ElementName = "Parent")]
    public RefId Parent { get; set; }

    [XmlElement(ElementName = "SelectedOptionId")]
    public int? SelectedOptionId { get; set; }

    [XmlElement(ElementName = "EnableStatus")]
    public bool EnableStatus { get; set; }

    [XmlElement(ElementName = "ExceptionHandlingMode")]
    public string ExceptionHandlingMode { get; set; }

    [XmlElement(ElementName = "RetryCount")]
    public int RetryCount { get; set; }

    [XmlElement(ElementName = "Text")]
    public string Text { get; set; }

    [XmlElement(ElementName = "_activityFullName")]
    public string ActivityFullName { get; set; }

    /// <summary>
    /// Starts empty rather than null, so a step without children still serializes an empty Childs
    /// element.
    /// </summary>
    [XmlArray(ElementName = "Childs")]
    [XmlArrayItem(ElementName = "AbstractStep")]
    public List<ExecutedStep> Childs { get; set; } = [];

    [XmlArray(ElementName = "PropertyValues")]
    [XmlArrayItem(ElementName = "PropertyValue")]
    public List<PropertyValue> PropertyValues { get; set; } = [];
}
