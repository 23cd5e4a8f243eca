using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultEpcNotation;

/// <summary>Static EPC notation: every shape's type is its base type.</summary>
public sealed class EpcShapeTypeAssigner : IShapeTypeAssigner
{
    /// <summary>
    /// Null or unknown base types pass through unchanged.
    /// </summary>
    public string AssignType(Shape shape) => shape.BaseType;
}
