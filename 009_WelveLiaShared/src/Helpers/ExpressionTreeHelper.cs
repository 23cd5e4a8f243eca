using System.Linq.Expressions;

namespace WelveLia.Shared.Helpers;

public static class ExpressionTreeHelper
{
    /// <summary>
    /// Expression's filter parameters for a key-value pair.
    /// </summary>
    public record ExpressionFilterParameters(string LeftPropertyName, object LeftValue, string RightPropertyName, object RightValue);

    /// <summary>
    /// Builds an expression tree that filters entities based on key-value pairs.
    /// </summary>
    /// <param name="parametersArray">The property paths (e.g., "Components.SourceId") and the values to match against them.
    /// Both conditions of an item are combined with AND, the items with OR.</param>
    /// <returns>A predicate that can be used to filter entities.</returns>
    public static Expression<Func<TEntity, bool>> BuildFilterExpression<TEntity>(ExpressionFilterParameters[] parametersArray)
    {
        // No pairs gives a predicate that matches nothing, not everything, so a query with an
        // empty filter returns no rows.
        if (parametersArray == null || parametersArray.Length == 0)
        {
            // Return a false predicate if no filter is specified
            return _ => false;
        }

        // Every member access and the lambda must share this one parameter instance. A separate
        // instance per condition would leave it unbound.
        ParameterExpression parameterExpression = Expression.Parameter(typeof(TEntity), "entity");
        Expression? combinedExpression = null;

        // Items are OR-ed left-nested: two items give ((L1 == v1 && R1 == w1) || (L2 == v2 && R2
        // == w2)).
        foreach (var (LeftPropertyName, LeftValue, RightPropertyName, RightValue) in parametersArray)
        {
            // Create conditions for both pairs
            var leftMember = CreateExpression(parameterExpression, LeftPropertyName);
            var leftCondition = Expression.Equal(leftMember, Expression.Convert(Expression.Constant(LeftValue), leftMember.Type));
            // Constant takes the runtime type of the value, so it is converted to the member
            // type, for example an int value against a long member.
            var rightMember = CreateExpression(parameterExpression, RightPropertyName);
            var rightCondition = Expression.Equal(rightMember, Expression.Convert(Expression.Constant(RightValue), rightMember.Type));

            // Combine conditions with AND
            var pairCondition = Expression.AndAlso(leftCondition, rightCondition);

            // Combine with OR
            combinedExpression = combinedExpression == null
                ? pairCondition
                : Expression.OrElse(combinedExpression, pairCondition);
        }

        // This is non-null because the guard above ensures at least one item.
        return Expression.Lambda<Func<TEntity, bool>>(combinedExpression!, parameterExpression);
    }

    /// <summary>
    /// Creates a member access expression for a given parameter and property name.
    /// </summary>
    /// <param name="parameterExpression">The parameter expression representing the entity (e.g., "entity").</param>
    /// <param name="propertyName">The property name to filter on (e.g., "Components.SourceId").</param>
    /// <returns>Member access expression.</returns>
    static Expression CreateExpression(ParameterExpression parameterExpression, string propertyName)
    {
        // Split the property name by dots to support nested properties (e.g., "Components.SourceId")
        string[] propertyNames = propertyName.Split('.');

        // Build the expression for the property (e.g., entity.Components.SourceId)
        Expression propertyExpression = parameterExpression;
        foreach (var propertyNameEx in propertyNames)
        {
            // Each segment is looked up on the type of the previous one. An unknown name, or the
            // empty segment from a doubled dot, throws ArgumentException.
            propertyExpression = Expression.PropertyOrField(propertyExpression, propertyNameEx);
        }
        return propertyExpression;
    }
}
