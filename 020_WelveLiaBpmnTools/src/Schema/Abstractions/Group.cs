/*
 * Plain group node with id, name and category value reference attributes, a fixed group_none type
 * and a default drawing size of 250 by 150.
 */
using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Interfaces;

namespace WelveLia.BpmnTools.Schema.Abstractions;

public class Group : INode, IBpmnElement
{
    public static readonly Size DefaultSize = new Size(250, 150);

    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlAttribute("name")] public string? Name { get; set; }
    [XmlAttribute("default")] public string? Default { get; set; }
    [XmlAttribute("categoryValueRef")]  public string? CategoryValueRef { get; set; }

    public string Type => "group_none";
}
