/*
 * Builds a predicate expression that matches items whose readable public instance properties all
 * equal the values read from a template object, skipping excluded names. Example: a template with
 * Name "a" and Age 3 gives item => item.Name == "a" && item.Age == 3.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace WelveLia.Helpers;

public class ComparisonExpressionHelper
{
    public static Expression<Func<T, bool>> CreateComparisonExpression<T>(T template, params string[] excludedProperties) where T : class
    {
        var p = Expression.Parameter(typeof(T), "item");
        Expression body = null;
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && !excludedProperties.Contains(p.Name));

        // With no properties left, the predicate is constant true and matches everything.
        if (!properties.Any())
        {
            return Expression.Lambda<Func<T, bool>>(Expression.Constant(true), p);
        }

        foreach (var property in properties)
        {
            var value = property.GetValue(template);
            var left = Expression.Property(p, property);
            // The constant is typed as the property type so Equal sees matching operand types,
            // including nullable ones.
            var right = Expression.Constant(value, property.PropertyType);
            var comparison = Expression.Equal(left, right);
            body = body == null ? comparison : Expression.AndAlso(body, comparison);
        }

        return Expression.Lambda<Func<T, bool>>(body, p);
    }
}
