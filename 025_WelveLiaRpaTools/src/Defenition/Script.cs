/*
 * Root of the serialized document, placed in its data contract namespace. Logic is the top
 * container step, and its Childs hold the generated steps. ScriptBuilder sets CompilationType,
 * Logic and Id up front and Name and Description through its With methods, but never sets
 * TemplateVersion or Version.
 */
using System.Xml.Serialization;

namespace WelveLia.RpaTools.Defenition;

[XmlRoot(ElementName = "Script", Namespace = "http://schemas.datacontract.org/2004/07/BR.Logic")]
public class Script
{
    [XmlElement(ElementName = "CompilationType")]
    public string CompilationType { get; set; }

    [XmlElement(ElementName = "Description")]
    public string Description { get; set; }

    [XmlElement(ElementName = "Id")]
    public Guid Id { get; set; }

    [XmlElement(ElementName = "Logic")]
    public ExecutedStep Logic { get; set; }

    [XmlElement(ElementName = "Name")]
    public string Name { get; set; }

    [XmlElement(ElementName = "Namespaces")]
    public Namespaces Namespaces { get; set; }

    [XmlElement(ElementName = "TemplateVersion")]
    public string TemplateVersion { get; set; }

    [XmlElement(ElementName = "Version")]
    public string Version { get; set; }
}
