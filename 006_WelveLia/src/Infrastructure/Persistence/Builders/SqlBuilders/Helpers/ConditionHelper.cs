/*
 * Builds single SQL condition fragments of the form "left operator right" for a given dialect. The
 * left column always goes through the dialect's TryQuoteIdentifier, and the operator text comes
 * from GetSqlOperator. Values are never inlined: callers pass parameter indexes, which the dialect
 * turns into placeholder names. The null checks render IS NULL or IS NOT NULL with no parameter.
 */
namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;

using WelveLia.Application.Specifications.DataSet;

internal static class ConditionHelper
{
    // IN() and NOT IN()
    public static string CreateCondition(ISqlDialect dialect, string columnName, FilterOperator filterOperator, int[] paramName)
    {
        // Each index becomes a dialect placeholder, and the placeholders are joined by ", " inside
        // one pair of parentheses. An empty array yields "()".
        var paramPlaceholders = $"({string.Join(", ", paramName.Select(dialect.FormatParameterName))})";
        return $"{dialect.TryQuoteIdentifier(columnName)} {dialect.GetSqlOperator(filterOperator)} {paramPlaceholders}";
    }

    public static string CreateCondition(ISqlDialect dialect, string leftColumn, FilterOperator filterOperator, string rightColumn)
    {
        // The right-hand side is inserted exactly as given, neither quoted nor parameterised.
        return $"{dialect.TryQuoteIdentifier(leftColumn)} {dialect.GetSqlOperator(filterOperator)} {rightColumn}";
    }

    /// <summary>
    /// Добавляет условие сравнения для столбца с параметром.
    /// </summary>
    public static string CreateCondition(ISqlDialect dialect, string columnName, FilterOperator filterOperator, int paramName)
    {
        var param = dialect.FormatParameterName(paramName);
        return $"{dialect.TryQuoteIdentifier(columnName)} {dialect.GetSqlOperator(filterOperator)} {param}";
    }

    public static string CreateIsNullCondition(ISqlDialect dialect, string columnName)
    {
        return $"{dialect.TryQuoteIdentifier(columnName)} IS NULL";
    }

    public static string CreateConditionWithOutValue(ISqlDialect dialect, string leftColumn, FilterOperator filterOperator, string rightColumn)
    {
        // Проверяем, является ли rightColumn частью подзапроса и не нужно ли к нему добавлять кавычки
        if (rightColumn.Length > 0 && rightColumn[0] == '(' && rightColumn[rightColumn.Length - 1] == ')')
        {
            // A right side that starts with '(' and ends with ')' is treated as a subquery and
            // kept verbatim, e.g. "(SELECT ...)". An empty string fails the length check and takes
            // the quoted path below.
            return $"{dialect.TryQuoteIdentifier(leftColumn)} {dialect.GetSqlOperator(filterOperator)} {rightColumn}";
        }

        return $"{dialect.TryQuoteIdentifier(leftColumn)} {dialect.GetSqlOperator(filterOperator)} {dialect.TryQuoteIdentifier(rightColumn)}";
    }

    public static string CreateIsNotNullCondition(ISqlDialect dialect, string columnName)
    {
        return $"{dialect.TryQuoteIdentifier(columnName)} IS NOT NULL";
    }
}
