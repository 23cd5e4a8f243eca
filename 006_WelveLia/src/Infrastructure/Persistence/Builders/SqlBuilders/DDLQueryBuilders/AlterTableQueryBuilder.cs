using Mapster;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;
using WelveLia.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders
{
    /// <summary>
    /// Builds ALTER TABLE queries for PostgreSQL.
    /// Allows modifying table columns, constraints, and properties.
    /// </summary>
    public class AlterTableQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<AlterTableQueryBuilder>
    {
        /// <summary>
        /// Table name retrieved from a class with QueryTableAttribute.
        /// </summary>
        private string _tableName;

        /// <summary>
        /// Specifies the type of SQL query being built.
        /// </summary>
        /// <returns>SQL query type ALTER TABLE.</returns>
        protected override SqlQueryType SqlQueryType => SqlQueryType.AlterTable;

        /// <summary>
        /// List of ALTER TABLE actions (ADD, DROP, ADD CONSTRAINT, etc.).
        /// </summary>
        private readonly List<string> _columnActions = new();

        /// <summary>
        /// Initializes the ALTER TABLE query builder.
        /// </summary>
        /// <param name="dialect">SQL dialect used to format queries.</param>
        public AlterTableQueryBuilder(ISqlDialect dialect) : base(dialect)
        {
        }

        /// <summary>
        /// Sets the table name; the alias is not used.
        /// </summary>
        /// <param name="tableName">Table name.</param>
        /// <param name="alias">Optional table alias.</param>
        /// <returns>The current AlterTableQueryBuilder instance for method chaining.</returns>
        public AlterTableQueryBuilder WithTableName(string tableName, string alias)
        {
            // ALTER TABLE takes no alias, so it is dropped; the name is stored as given and later
            // written without quoting.
            _tableName = tableName;
            return this;
        }

        /// <summary>
        /// Sets the table name.
        /// </summary>
        /// <param name="tableName">Table name.</param>
        /// <returns>The current AlterTableQueryBuilder instance for method chaining.</returns>
        public AlterTableQueryBuilder WithTableName(string tableName)
        {
            _tableName = tableName;
            return this;
        }

        /// <summary>
        /// Adds a new column to the table.
        /// </summary>
        /// <param name="columnName">Name of the new column.</param>
        /// <param name="dataType">Data type of the new column.</param>
        /// <param name="isNotNull">Adds the NOT NULL constraint.</param>
        /// <param name="isPrimaryKey">Not applied.</param>
        /// <param name="isUnique">Adds the UNIQUE constraint.</param>
        /// <param name="defaultValue">Optional default value for the column.</param>
        /// <returns>
        /// The current <see cref="AlterTableQueryBuilder"/> instance.
        /// </returns>
        public AlterTableQueryBuilder AddColumn(string columnName, string dataType, bool isNotNull = false,
            bool isPrimaryKey = false, bool isUnique = false, object defaultValue = null)
        {
            using ValueTypeStringBuilder columnDefinition = new();

            // The column name is quoted, but the data type is only upper-cased and written
            // verbatim, e.g. "varchar(50)" becomes "VARCHAR(50)".
            columnDefinition.Append($"ADD COLUMN {Dialect.QuoteIdentifier(columnName)} {dataType.ToUpper()}");
            // NULL is written out explicitly when isNotNull is false, so every added column states
            // its nullability.
            columnDefinition.Append(isNotNull ? " NOT NULL" : " NULL");

            if (isUnique)
            {
                columnDefinition.Append(" UNIQUE");
            }

            // A null default adds nothing; any other value is written as an inline literal, since
            // DDL takes no bind parameters.
            if (defaultValue != null)
            {
                columnDefinition.Append($" DEFAULT {CreateTableQueryBuilder.FormatDefaultLiteral(defaultValue)}");
            }

            // Actions are kept in call order and emitted in that same order by GenerateSql.
            _columnActions.Add(columnDefinition.ToString());
            return this;
        }

        /// <summary>
        /// Drops a column from the table.
        /// </summary>
        /// <param name="columnName">Column name.</param>
        /// <returns>The current <see cref="AlterTableQueryBuilder"/> instance.</returns>
        public AlterTableQueryBuilder RemoveColumn(string columnName)
        {
            _columnActions.Add($"DROP COLUMN {Dialect.QuoteIdentifier(columnName)}");
            return this;
        }

        /// <summary>
        /// Drops a foreign key constraint.
        /// </summary>
        /// <param name="constraintName">Name of the constraint to drop.</param>
        /// <returns>The current <see cref="AlterTableQueryBuilder"/> instance.</returns>
        public AlterTableQueryBuilder DropForeignKeyConstraint(string constraintName)
        {
            // IF EXISTS lets the drop succeed when no constraint of that name is present; nothing
            // checks that the named constraint is a foreign key.
            _columnActions.Add($"DROP CONSTRAINT IF EXISTS {Dialect.QuoteIdentifier(constraintName)}");
            return this;
        }

        /// <summary>
        /// Adds a foreign key constraint for a column.
        /// </summary>
        /// <param name="constraintName">Constraint name.</param>
        /// <param name="columnName">Column name in the current table.</param>
        /// <param name="referencedTable">Referenced table name.</param>
        /// <param name="referencedColumn">Referenced column name.</param>
        /// <param name="onDelete">ON DELETE action (default is SET NULL).</param>
        /// <param name="onUpdate">ON UPDATE action (default is CASCADE).</param>
        /// <returns>The current <see cref="AlterTableQueryBuilder"/> instance.</returns>
        public AlterTableQueryBuilder AddForeignKeyConstraint(string constraintName, string columnName,
            string referencedTable, string referencedColumn, string onDelete = "SET NULL", string onUpdate = "CASCADE")
        {
            var constraint = Dialect.QuoteIdentifier(constraintName);
            var column = Dialect.QuoteIdentifier(columnName);
            // Unlike the column names, the referenced table name is inserted as given, without
            // quoting.
            var refTable = referencedTable;
            var refColumn = Dialect.QuoteIdentifier(referencedColumn);

            // The ON DELETE and ON UPDATE actions are inserted verbatim, so they have to be valid
            // PostgreSQL actions such as CASCADE, RESTRICT or SET NULL.
            _columnActions.Add(
                $"ADD CONSTRAINT {constraint} FOREIGN KEY ({column}) REFERENCES {refTable}({refColumn}) ON DELETE {onDelete} ON UPDATE {onUpdate}");
            return this;
        }

        /// <summary>
        /// Adds a composite foreign key constraint based on multiple columns.
        /// </summary>
        /// <param name="constraintName">Constraint name.</param>
        /// <param name="columnNames">Names of local table columns that form the composite key.</param>
        /// <param name="referencedTable">Referenced table name.</param>
        /// <param name="referencedColumns">Names of referenced table columns that form the composite key.</param>
        /// <param name="onDelete">ON DELETE action (default is SET NULL).</param>
        /// <param name="onUpdate">ON UPDATE action (default is CASCADE).</param>
        /// <returns>The current <see cref="AlterTableQueryBuilder"/> instance.</returns>
        public AlterTableQueryBuilder AddCompositeForeignKeyConstraint(string constraintName, string[] columnNames,
            string referencedTable, string[] referencedColumns, string onDelete = "SET NULL", string onUpdate = "CASCADE")
        {
            // Both checks run before anything is quoted or added, so a rejected call leaves the
            // action list unchanged.
            if (columnNames == null || columnNames.Length == 0)
            {
                throw new SqlBuilderException("At least one column must be specified for the composite foreign key.");
            }

            // Columns are paired by position: the first local column references the first
            // referenced column, and so on.
            if (referencedColumns == null || referencedColumns.Length != columnNames.Length)
            {
                throw new SqlBuilderException("Referenced columns must match the number of key columns.");
            }

            var constraint = Dialect.QuoteIdentifier(constraintName);
            var columns = string.Join(", ", columnNames.Select(Dialect.QuoteIdentifier));
            var refColumns = string.Join(", ", referencedColumns.Select(Dialect.QuoteIdentifier));

            _columnActions.Add(
                $"ADD CONSTRAINT {constraint} FOREIGN KEY ({columns}) REFERENCES {referencedTable}({refColumns}) ON DELETE {onDelete} ON UPDATE {onUpdate}");
            return this;
        }

        /// <summary>
        /// Changes a column's data type.
        /// </summary>
        /// <param name="columnName">Column name.</param>
        /// <param name="dataType">New data type.</param>
        /// <param name="isNotNull">Not applied.</param>
        /// <param name="isPrimaryKey">Not applied.</param>
        /// <param name="isUnique">Not applied.</param>
        /// <param name="defaultValue">Not applied.</param>
        /// <returns>The current <see cref="AlterTableQueryBuilder"/> instance.</returns>
        public AlterTableQueryBuilder ChangeColumn(string columnName, string dataType, bool isNotNull = false,
            bool isPrimaryKey = false, bool isUnique = false, object defaultValue = null)
        {
            // Only the type change is emitted; the nullability, key, uniqueness and default
            // arguments do not affect the output.
            var columnDefinition =
                $"ALTER COLUMN {Dialect.QuoteIdentifier(columnName)} TYPE {dataType.ToUpper()} ";

            _columnActions.Add(columnDefinition);
            return this;
        }

        /// <summary>
        /// Returns all parameters added during query construction.
        /// </summary>
        /// <returns>Collection of <see cref="DbParameter"/> used in the query.</returns>
        public override IEnumerable<DbParameter> GetParameters()
        {
            // Defaults are written inline, so there are never parameters.
            return Array.Empty<DbParameter>();
        }

        /// <summary>
        /// Generates the final ALTER TABLE SQL query.
        /// </summary>
        /// <returns>String containing the generated ALTER TABLE SQL query.</returns>
        /// <exception cref="SqlBuilderException">Thrown when table name is missing or no actions are specified.</exception>
        protected override string GenerateSql()
        {
            // Both checks run only at build time, so an incomplete builder fails on Build rather
            // than while actions are added.
            if (string.IsNullOrEmpty(_tableName))
            {
                throw new SqlBuilderException("Table name must be specified.");
            }

            if (_columnActions.Count == 0)
            {
                throw new SqlBuilderException("No actions specified for ALTER TABLE.");
            }

            // Actions are joined with " ,", e.g. "ALTER TABLE t ACTION1 ,ACTION2;", which
            // PostgreSQL runs as one statement applying every action.
            return $"ALTER TABLE {_tableName} {string.Join(" ,", _columnActions)};";
        }
    }
}
