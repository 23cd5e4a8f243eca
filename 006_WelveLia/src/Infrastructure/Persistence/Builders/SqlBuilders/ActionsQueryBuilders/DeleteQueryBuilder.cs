using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;
using WelveLia.Application.Specifications.DataSet;
using System.Data.Common;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders
{
    /// <summary>
    /// Builder for constructing SQL DELETE queries.
    /// </summary>
    public class DeleteQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<DeleteQueryBuilder>
    {
        /// <summary>
        /// WHERE clause builder used to construct the filtering conditions.
        /// </summary>
        private readonly WhereBuilder _whereBuilder;
        
        /// <summary>
        /// Table name retrieved from a class with QueryTableAttribute.
        /// </summary>
        private string? _tableName;
        
        /// <summary>
        /// Query execution context containing parameters and dialect information.
        /// </summary>
        private readonly QueryContext _queryContext;

        /// <summary>
        /// Specifies the type of SQL query being built.
        /// </summary>
        protected override SqlQueryType SqlQueryType => SqlQueryType.Delete;

        /// <summary>
        /// Initializes a new instance of <see cref="DeleteQueryBuilder"/>.
        /// </summary>
        /// <param name="dialect">SQL dialect used for building the query.</param>
        public DeleteQueryBuilder(ISqlDialect dialect) : base(dialect)
        {
            // The WHERE builder writes its values into this same context, which is why
            // GetParameters here also returns the filter parameters.
            _queryContext = new QueryContext(dialect);
            _whereBuilder = new WhereBuilder(dialect, _queryContext);
        }

        /// <summary>
        /// Sets the table name along with an alias.
        /// </summary>
        /// <param name="tableNamem">Table name.</param>
        /// <param name="alias">Optional table alias.</param>
        /// <returns>The current DeleteQueryBuilder instance for method chaining.</returns>
        public DeleteQueryBuilder WithTableName(string tableNamem, string? alias)
        {
            // The alias is attached right away, e.g. "orders" with alias "o" becomes "orders AS
            // o", with the alias quoted as the dialect decides; a null alias leaves the name
            // unchanged.
            _tableName = tableNamem + WithAlias(alias);
            return this;
        }
        
        /// <summary>
        /// Sets the table name.
        /// </summary>
        /// <param name="tableName">Table name.</param>
        /// <returns>The current DeleteQueryBuilder instance for method chaining.</returns>
        public DeleteQueryBuilder WithTableName(string tableName)
        {
            _tableName = tableName;
            return this;
        }

        /// <summary>
        /// Adds a condition to the WHERE clause.
        /// </summary>
        /// <param name="columnName">Column name.</param>
        /// <param name="filterOperator">Comparison operator.</param>
        /// <param name="value">Value to compare.</param>
        /// <returns>The current DeleteQueryBuilder instance for method chaining.</returns>
        public DeleteQueryBuilder Where(string columnName, FilterOperator filterOperator, object? value)
        {
            // Conditions accumulate in call order; how they are combined is decided by the WHERE
            // builder.
            _whereBuilder.AddCondition(columnName, filterOperator, value);
            return this;
        }

        /// <summary>
        /// Adds multiple values for a single filter condition in the WHERE clause.
        /// </summary>
        /// <param name="columnName">Column name.</param>
        /// <param name="filterOperator">Comparison operator to apply (e.g., IN, NOT IN).</param>
        /// <param name="values">Array of values to include in the condition.</param>
        /// <returns>The current DeleteQueryBuilder instance for method chaining.</returns>
        public DeleteQueryBuilder WhereMultiplyValues(string columnName, FilterOperator filterOperator, object?[] values)
        {
            // All values for the one column are handed to the WHERE builder in a single call.
            _whereBuilder.AddMultipleConditions(columnName, filterOperator, values);
            return this;
        }

        /// <summary>
        /// Returns all parameters added during query construction.
        /// </summary>
        /// <returns>Collection of <see cref="DbParameter"/> used in the query.</returns>
        public override IEnumerable<DbParameter> GetParameters()
        {
            return _queryContext.GetParameters();
        }

        /// <summary>
        /// Generates the final DELETE SQL query.
        /// </summary>
        /// <returns>String containing the DELETE SQL query.</returns>
        /// <exception cref="SqlBuilderException">Thrown if table name is not set.</exception>
        protected override string GenerateSql()
        {
            // This check runs only at build time, after all conditions have been added.
            if (string.IsNullOrEmpty(_tableName))
            {
                throw new SqlBuilderException("Table name must be specified.");
            }

            // The WHERE builder's output is inserted unchanged after the table name, so the
            // statement filters exactly by what it produces.
            return $"DELETE FROM {_tableName} {_whereBuilder.Build()};";
        }
    }
}
