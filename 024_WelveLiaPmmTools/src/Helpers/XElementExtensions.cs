/*
 * Writes each public property marked with XmlAttributeAttribute onto an XElement as an attribute,
 * found by reflection on the data's runtime type, and returns that same element for chaining.
 */
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WelveLia.PmmTools.Helpers;

public static class XElementExtensions
{
    public static XElement AddAttributes<T>(this XElement nodeElement, T data)
    {
        var propertyInfos = data.GetType().GetProperties();
        foreach (System.Reflection.PropertyInfo info in propertyInfos)
        {
            foreach (var atr in info.GetCustomAttributes(typeof(XmlAttributeAttribute), false))
            {
                var xmlAttribute = atr as XmlAttributeAttribute;
                if (xmlAttribute != null)
                {
                    var value = info.GetValue(data);
                    // A null value adds no attribute, and the break stops after the first matching
                    // attribute either way.
                    if (value == null)
                        break;
                    else
                        nodeElement.Add(new XAttribute(string.IsNullOrEmpty(xmlAttribute.AttributeName) ? info.Name : xmlAttribute.AttributeName, value));
                    break;
                }
            }
        }
        return nodeElement;
    }
}
