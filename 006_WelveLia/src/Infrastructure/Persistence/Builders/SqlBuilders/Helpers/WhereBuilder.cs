using WelveLia.Application.Specifications.DataSet;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;

public class WhereBuilder(ISqlDialect dialect, QueryContext queryContext)
{
    /// <summary>
    /// Number of conditions added so far, not the length of the SQL text.
    /// </summary>
    public int Length => _conditions.Count;

    private readonly List<string> _conditions = [];

    /// <summary>
    /// Добавляет условие сравнения для столбца и значения.
    /// </summary>
    /// <param name="columnName">Имя столбца</param>
    /// <param name="filterOperator">Оператор условия</param>
    /// <param name="value">Значение для сравнения</param>
    /// <returns></returns>
    public WhereBuilder AddCondition(string columnName, FilterOperator filterOperator, object? value)
    {
        // A null or DBNull value with IsNull, IsNotNull or Equals becomes IS [NOT] NULL and adds no
        // parameter (a tree's root rows are asked for by a null parent key).
        if (value is System.DBNull or null)
        {
            if (filterOperator is FilterOperator.IsNull or FilterOperator.IsNotNull or FilterOperator.Equals)
            {
                _conditions.Add(filterOperator != FilterOperator.IsNotNull
                    ? ConditionHelper.CreateIsNullCondition(dialect, columnName)
                    : ConditionHelper.CreateIsNotNullCondition(dialect, columnName));
                return this;
            }
        }
        // With any other operator, the value is added as a parameter even when it is null. Indices
        // come from the shared QueryContext, so the order of calls fixes the numbering.
        int parameterIndex = queryContext.AddParameter(value);
        _conditions.Add(ConditionHelper.CreateCondition(dialect, columnName, filterOperator, parameterIndex));
        return this;
    }

    /// <summary>
    /// Добавляет условие сравнения для многозначных столбцов и значения.
    /// </summary>
    /// <param name="columnName">Имя столбца</param>
    /// <param name="filterOperator">Оператор условия</param>
    /// <param name="values">Значения для сравнения</param>
    /// <returns></returns>
    public WhereBuilder AddMultipleConditions(string columnName, FilterOperator filterOperator, object?[] values)
    {
        // If any value is null and the operator is IsNull or IsNotNull, one IS [NOT] NULL
        // condition replaces the whole list.
        if (values.Any(v => v is System.DBNull or null))
        {
            if (filterOperator == FilterOperator.IsNull || filterOperator == FilterOperator.IsNotNull)
            {
                _conditions.Add(filterOperator == FilterOperator.IsNull
                    ? ConditionHelper.CreateIsNullCondition(dialect, columnName)
                    : ConditionHelper.CreateIsNotNullCondition(dialect, columnName));
                return this;
            }
        }
        // Each value gets its own parameter, in array order.
        int[] parameterIndex = values.Select(value => queryContext.AddParameter(value)).ToArray();
        _conditions.Add(ConditionHelper.CreateCondition(dialect, columnName, filterOperator, parameterIndex));
        return this;
    }

    /// <summary>
    /// Добавляет условие сравнения для столбца и другого столбца.
    /// </summary>
    /// <param name="leftColumn">Имя столбца</param>
    /// <param name="filterOperator">Оператор условия</param>
    /// <param name="rightColumn">Имя столбца</param>
    /// <returns></returns>
    public WhereBuilder AddConditionWithOutValue(string leftColumn, FilterOperator filterOperator, string rightColumn)
    {
        // Adds no parameters. See CreateConditionWithOutValue for when the right side is quoted.
        _conditions.Add(ConditionHelper.CreateConditionWithOutValue(dialect, leftColumn, filterOperator, rightColumn));
        return this;
    }

    /// <summary>
    /// Добавляет простое условие
    /// </summary>
    /// <param name="condition"></param>
    /// <returns></returns>
    public WhereBuilder AddSimpleConditions(string condition)
    {
        // Added verbatim. The caller is responsible for its syntax and parameters.
        _conditions.Add(condition);
        return this;
    }

    /// <summary>
    /// Генерирует итоговое условие WHERE из всех добавленных условий.
    /// </summary>
    /// <returns>Строка условия WHERE</returns>
    public string Build()
    {
        // All conditions are joined with AND. With no conditions it returns an empty string, so
        // callers can append the result unconditionally.
        return _conditions.Count > 0 ? $"WHERE {string.Join(" AND ", _conditions)}" : string.Empty;
    }
}
