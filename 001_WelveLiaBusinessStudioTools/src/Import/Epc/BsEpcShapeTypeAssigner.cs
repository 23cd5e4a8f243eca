using WelveLia.VisioTools.MapNotations;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.BusinessStudioTools.Import.Epc;

/// <summary>
/// Assigns EPC shape types from Business Studio VDX shapes, translating the provider-specific
/// "Operator" base type to its concrete connector kind (OR, AND, or XOR).
/// </summary>
internal sealed class BsEpcShapeTypeAssigner : IShapeTypeAssigner
{
    /// <summary>
    /// Translates the Business Studio "Operator" base type into the concrete EPC
    /// connector kind based on the shape's text content.
    /// </summary>
    public string AssignType(Shape shape)
    {
        // Only the "Operator" base type is translated, and every other type passes through
        // unchanged.
        if (shape.BaseType != "Operator")
        {
            return shape.BaseType;
        }

        // The match is exact and case-sensitive. Null text, lowercase "or" or any other label all
        // fall back to "and".
        var text = shape.Text?.Content;
        return text switch
        {
            "OR" => "or",
            "AND" => "and",
            "XOR" => "xor",
            _ => "and",
        };
    }
}
