/*
 * Serializes a typed value as element text with an xsi:type attribute.
 */
using System.Xml;
using System.Xml.Serialization;

namespace WelveLia.RpaTools.Defenition;

public class Value
{
    public Value()
    {
        // Declares the d7p1 prefix on the element so that a Type such as "d7p1:MouseClickType"
        // resolves.
        xmlns.Add("d7p1", "http://schemas.datacontract.org/2004/07/Activities.Desktop.Core");
    }
    
    [XmlAttribute("type",Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
    public string Type { get; set; }
    
    [XmlText]
    public string Content { get; set; }

    [XmlNamespaceDeclarations]
    public XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces();
}
