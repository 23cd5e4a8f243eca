namespace WelveLia.BusinessStudioTools.Attributes;

/// <summary>
/// Specifies a mapping from a class property to the property with
/// the given name in Business Studio.
/// </summary>
/// <remarks>Apply this attribute to a property to provide
/// a basis for generating static or dynamic mappings between library code and Business Studio model elements.</remarks>
/// <param name="propertyName">The name of the Business Studio property to which the decorated property maps.</param>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class BsPropertyAttribute(string propertyName) : Attribute
{
    /// <summary>
    /// Gets the name of the Business Studio property to which the decorated property maps.
    /// </summary>
    public string PropertyName { get; } = propertyName;
}
