/*
 * Carries only a Ref attribute, which names another step's Id and is used for the parent link.
 */
using System.Xml.Serialization;

namespace WelveLia.RpaTools.Defenition;

public class RefId
{
    [XmlAttribute(AttributeName = "Ref", Namespace = "http://schemas.microsoft.com/2003/10/Serialization/")]
    public string Ref { get; set; }
}
