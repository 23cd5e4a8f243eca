/*
 * Holds one named setting of a step: a property name, a data type tag, and either an expression
 * text or a typed Value. ScriptBuilder fills Expression for "Expression" entries and Value for
 * "Value" entries.
 */
using System.Xml.Serialization;

namespace WelveLia.RpaTools.Defenition;

public class PropertyValue
{
    [XmlAttribute(AttributeName = "Id", Namespace = "http://schemas.microsoft.com/2003/10/Serialization/")]
    public string Id { get; set; }
    
    [XmlElement(ElementName = "PropertyName")]
    public string PropertyName { get; set; }
    
    [XmlElement(ElementName = "_dataType")]
    public string DataType { get; set; }
    
    [XmlElement(ElementName = "_expression")]
    public string Expression { get; set; }
    
    [XmlElement(ElementName = "_screenShotBase64")]
    public string? ScreenShotBase64 { get; set; }
    
    [XmlElement(ElementName = "_value")]
    public Value Value { get; set; }

    [XmlElement(ElementName = "_xpathSettings")]
    public XPathSettings XPathSettings { get; set; }
}
