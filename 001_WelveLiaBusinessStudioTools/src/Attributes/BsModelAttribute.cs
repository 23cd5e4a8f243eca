namespace WelveLia.BusinessStudioTools.Attributes;

/// <summary>
/// Specifies a mapping from a class or other code element to the model element
/// with the given name in Business Studio.
/// </summary>
/// <remarks>Apply this attribute to classes as a basis for generating
/// static or dynamic mappings between library code and Business Studio model elements.</remarks>
/// <param name="modelName">The model name of the model element to which the decorated element maps.</param>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class BsModelAttribute(string modelName) : Attribute
{
    /// <summary>
    /// Gets the model name of the model element to which the decorated element maps.
    /// </summary>
    public string ModelName { get; } = modelName;
}
