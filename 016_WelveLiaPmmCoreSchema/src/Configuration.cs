/*
 * Root of an XML configuration document holding property templates, notations, dynamic tables,
 * node templates and comments under one configuration element.
 */
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

[XmlRoot("configuration")]
public class Configuration
{
    /// <summary>
    /// XmlElement on a collection writes each item as its own element directly under the root, with
    /// no wrapping element; the other lists and the Comments array follow the same pattern.
    /// </summary>
    [XmlElement("propertyTemplate")]
    public List<ExportPropertyTemplate> PropertyTemplates { get; set; }
    
    [XmlElement("notation")]
    public List<ExportNotation> Notations { get; set; }
    
    [XmlElement("dynamicTable")]
    public List<ExportDynamicTable> DynamicTables { get; set; }
    
    [XmlElement("nodeTemplate")]
    public List<ExportNodeTemplate> NodeTemplates { get; set; }
    
    [XmlElement("comments")]
    public ExportComment[] Comments { get; set; }
    
    public Configuration()
    { }
}
