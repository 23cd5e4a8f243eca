/*
 * Base for every BPMN event element mapped by XmlSerializer, with subclasses supplying Type. Id,
 * name, extensions and event flags come from XML attributes and child elements. Event definitions
 * and data associations sit in untagged lists, and one incoming and one outgoing flow id are each
 * held as a single string.
 */
using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Elements.Events.Definitions;
using WelveLia.BpmnTools.Schema.Extensions;
using WelveLia.BpmnTools.Schema.Interfaces;

namespace WelveLia.BpmnTools.Schema.Abstractions;

/// <summary>
/// Represents the abstract <bpmn:event></bpmn:event>.
/// <para/>
/// https://www.omg.org/spec/BPMN/2.0/20100501/BPMN20.xsd#xsd-line-10357
/// </summary>
public abstract class AbstractEvent : IBpmnElement, IDataAssociation, IBpmnElementWithExtensions
{
    /// <summary>
    /// Shared default drawing size of 24 by 24 for events.
    /// </summary>
    public static readonly Size DefaultSize = new Size(24, 24);

    public abstract string Type { get; }

    [XmlAttribute(AttributeName = "id")] public string? Id { get; set; }
    [XmlAttribute(AttributeName = "name")] public string? Name { get; set; }

    [XmlElement("extensionElements")] public ExtensionElements? Extensions { get; set; }

    [XmlAttribute("default")] public string? Default { get; set;  }
    [XmlAttribute("attachedToRef")] public string? AttachedToRef { get; set; }
    [XmlAttribute("parallelMultiple")] public bool ParallelMultiple { get; set; }
    public List<Definition>? Definitions { get; set; }
    [XmlElement("incoming")] public string? Incoming { get; set; }
    [XmlElement("outgoing")] public string? Outgoing { get; set; }
    public List<AbstractDataAssociation>? DataAssociations { get; set; }
    /// <summary>
    /// These start as true, so when the XML omits isInterrupting or cancelActivity, the
    /// deserialized event keeps true for both.
    /// </summary>
    [XmlAttribute("isInterrupting")] public bool IsInterrupting { get; set; } = true;
    [XmlAttribute("cancelActivity")] public bool CancelActivity { get; set; } = true;

}
