/*
 * Holds the names that XPathParser.ParseXPathInfo extracts from an XPath string.
 */
using System.Reflection;

namespace TaskRecorder.Shared.Parsers;

public class XPathInfo
{
    public string ApplicationName { get; set; }
    public string WindowName { get; set; }
    public string TargetElementName { get; set; }
    public string TargetElementType { get; set; }

    /// <summary>
    /// GetType() reads the runtime type, so properties of derived classes are listed too. The
    /// output is "Name=value" pairs joined by ";".
    /// </summary>
    public override string ToString()
    {
        var data = GetType().GetProperties()
            .Select(prop => $"{prop.Name}={prop.GetValue(this)}")
            .ToArray();
        return string.Join(";", data);
    }
}
