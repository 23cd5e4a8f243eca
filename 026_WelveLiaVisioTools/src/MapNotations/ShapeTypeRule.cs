using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations;

/// <summary>
/// Every condition must pass; evaluation stops at the first false. An empty list matches every
/// shape.
/// </summary>
public record ShapeTypeRule(List<Func<Shape, bool>> Conditions, string ShapeType)
{
    /// <summary>
    /// Checks if all conditions in the rule match for the given shape.
    /// </summary>
    /// <param name="shape">The shape to check against the conditions.</param>
    /// <returns>True if all conditions match, false otherwise.</returns>
    public bool ConditionsMatch(Shape shape) => 
        Conditions.All(condition => condition(shape));
}
