/*
 * Wraps a two-operand expression builder so comparisons can be supplied either as expression
 * factories or as plain object delegates. Make(Expression, Expression) hands both operands to the
 * stored builder and returns the expression it produces.
 */
using System.Linq.Expressions;

namespace WelveLia.Helpers;

public class ConditionExpression
{
    private Func<Expression, Expression, Expression> _func;

    private ConditionExpression(Func<Expression, Expression, Expression> func) => _func = func;

    public static ConditionExpression Make(Func<Expression, Expression, Expression> func) => new(func);

    /// <summary>
    /// The delegate is captured in an anonymous object and read back through its "func" property,
    /// so the built expression invokes the live delegate. Each operand is converted to object
    /// first, so value types are boxed before the call.
    /// </summary>
    public static ConditionExpression Make(Func<object, object, bool> func)
    {
        var pMemberExpr = Expression.Parameter(typeof(object), "propertyValue");
        var pParamExpr = Expression.Parameter(typeof(object), "parameterValue");
        var methodExpression = Expression.Lambda<Func<object, object, bool>>(
            Expression.Invoke(
                Expression.Property(Expression.Constant(new { func }), "func"),
                pMemberExpr, pParamExpr
            ),
            pMemberExpr, pParamExpr
        );

        return new ConditionExpression((a, b) =>
        {
            var castToObjectA = Expression.Convert(a, typeof(object));
            var castToObjectB = Expression.Convert(b, typeof(object));

            return Expression.Invoke(methodExpression, castToObjectA, castToObjectB);
        });
    }

    public Expression Make(Expression operandA, Expression operandB) => _func.Invoke(operandA, operandB);
}
