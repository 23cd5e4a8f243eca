using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders
{
    /// <summary>
    /// Builds DROP TABLE queries for PostgreSQL.
    /// </summary>
    public class DropTableQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<DropTableQueryBuilder>
    {
        /// <summary>
        /// Table name retrieved from a class with QueryTableAttribute.
        /// </summary>
        private string _tableName;


        /// <summary>
        /// Initializes the DROP TABLE query builder.
        /// </summary>
        /// <param name="dialect">SQL dialect for the query.</param>
        public DropTableQueryBuilder(ISqlDialect dialect)
            : base(dialect)
        {
        }

        /// <summary>
        /// Specifies the type of SQL query being built.
        /// </summary>
        /// <returns>SQL query type DROP TABLE.</returns>
        protected override SqlQueryType SqlQueryType => SqlQueryType.DropTable;

        /// <summary>
        /// Sets the table name; the alias is not used.
        /// </summary>
        /// <param name="tableNamem">Table name.</param>
        /// <param name="alias">Optional table alias.</param>
        /// <returns>The current DropTableQueryBuilder instance for method chaining.</returns>
        public DropTableQueryBuilder WithTableName(string tableNamem, string alias)
        {
            // DROP TABLE takes no alias, so it is ignored.
            _tableName = tableNamem;
            return this;
        }

        /// <summary>
        /// Sets the table name.
        /// </summary>
        /// <param name="tableName">Table name.</param>
        /// <returns>The current DropTableQueryBuilder instance for method chaining.</returns>
        public DropTableQueryBuilder WithTableName(string tableName)
        {
            _tableName = tableName;
            return this;
        }

        /// <summary>
        /// Returns all parameters added during query construction.
        /// </summary>
        /// <returns>Collection of <see cref="DbParameter"/> used in the query.</returns>
        public override IEnumerable<DbParameter> GetParameters()
        {
            // The statement carries no values, so there are never parameters.
            return Array.Empty<DbParameter>();
        }

        /// <summary>
        /// Generates the final SQL query to drop the specified table.
        /// </summary>
        /// <returns>String containing the DROP TABLE query.</returns>
        /// <exception cref="SqlBuilderException">Thrown if the table name is empty.</exception>
        protected override string GenerateSql()
        {
            // This check runs only at build time.
            if (string.IsNullOrEmpty(_tableName))
            {
                throw new SqlBuilderException("Table name must be specified.");
            }

            // IF EXISTS makes a missing table a no-op. CASCADE also drops objects that depend on
            // the table, such as views and foreign key constraints in other tables. The name is
            // written as given, without quoting.
            return $"DROP TABLE IF EXISTS {_tableName} CASCADE;";
        }
    }
}
