/*
 * One XPath step: a node name followed by its attributes. XPath renders it as Name[a and
 * b][position], using only the enabled attributes. The position attribute is left out of the main
 * brackets and added as its own bracket when it is enabled and has a value.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Text;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Helpers;
using TaskRecorder.Shared.Parsers;

namespace TaskRecorder.Shared.Models.XPath;

public class XPathNode : IDisposable
{
    [DataMember(Name = "Name")]
    private string _name;

    public string Name { get => _name; set => _name = value; }

    /// <summary>
    /// The first position attribute in the list, or null if there is none.
    /// </summary>
    internal XPathAttribute PositionAttribute =>
        Attributes?.FirstOrDefault(attr => attr.IsPositionAttribute);

    /// <summary>
    /// Built again on every read from the current attributes.
    /// </summary>
    public string XPath => GenerateXPath();

    /// <summary>
    /// Sets both collections to null. GenerateXPath reads Attributes, so XPath must not be read
    /// after this.
    /// </summary>
    public void Dispose()
    {
        Attributes = null;
        AttributeOperators = null;
    }

    [DataMember]
    public bool IsEnabled { get; set; } = true;

    [DataMember]
    public ReadOnlyCollection<XPathAttribute> Attributes { get; internal set; } = new([]);

    [DataMember]
    public List<string> AttributeOperators { get; private set; } = [];

    private string GenerateXPath()
    {
        StringBuilder xpath = new(Name);

        // Finds the last enabled ordinary attribute, so " and " is written only between
        // predicates. With enabled A and B and position "2", the result is "Button[A and B][2]".
        var lastAttr = Attributes.LastOrDefault(attr => !attr.IsPositionAttribute && attr.IsEnabled);

        if (lastAttr is not null)
        {
            xpath.Append('[');

            foreach (var attribute in Attributes)
            {
                if (!attribute.IsEnabled || attribute.IsPositionAttribute)
                    continue;

                xpath.Append(attribute);
                
                // Compares references. XPathAttribute does not override equality.
                if (attribute != lastAttr)
                    xpath.Append(" and ");
            }

            xpath.Append(']');
        }

        // Добавляем позицию, если атрибут присутствует и не пустой
        if ((PositionAttribute?.IsEnabled ?? false) && !string.IsNullOrWhiteSpace(PositionAttribute.Value))
        {
            xpath.Append('[').Append(PositionAttribute.Value).Append(']');
        }

        return xpath.ToString();
    }
}
