using Mapster;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;
using WelveLia.Shared.Helpers;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders;

/// <summary>
/// Builds CREATE TABLE queries for PostgreSQL including columns, primary keys, and foreign keys.
/// </summary>
public class CreateTableQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<CreateTableQueryBuilder>
{
    /// <summary>
    /// Table name retrieved from a class with QueryTableAttribute.
    /// </summary>
    private string _tableName = null!;

    /// <summary>
    /// Specifies the type of SQL query being built.
    /// </summary>
    /// <returns>SQL query type CREATE TABLE.</returns>
    protected override SqlQueryType SqlQueryType => SqlQueryType.CreateTable;

    /// <summary>
    /// Contains column definitions for the new table.
    /// </summary>
    private readonly List<string> _columns = new();

    /// <summary>
    /// List of index creation SQL snippets to include after the table creation.
    /// </summary>
    private readonly List<string> _indexes = new();

    /// <summary>
    /// Initializes the CREATE TABLE query builder.
    /// </summary>
    /// <param name="dialect">SQL dialect for the query.</param>
    public CreateTableQueryBuilder(ISqlDialect dialect) : base(dialect)
    {
    }

    /// <summary>
    /// Sets the name of the table; the alias is not used.
    /// </summary>
    /// <param name="tableName">Table name.</param>
    /// <param name="alias">Optional table alias.</param>
    /// <returns>The current CreateTableQueryBuilder instance for method chaining.</returns>
    public CreateTableQueryBuilder WithTableName(string tableName, string alias)
    {
        // CREATE TABLE takes no alias, so it is dropped.
        _tableName = tableName;
        return this;
    }
    
    /// <summary>
    /// Sets the table name.
    /// </summary>
    /// <param name="tableName">Table name.</param>
    /// <returns>The current CreateTableQueryBuilder instance for method chaining.</returns>
    public CreateTableQueryBuilder WithTableName(string tableName)
    {
        _tableName = tableName;
        return this;
    }

    /// <summary>
    /// Adds a regular column definition to the table.
    /// </summary>
    /// <param name="columnName">Column name.</param>
    /// <param name="dataType">Column data type (e.g., INT, VARCHAR, TEXT).</param>
    /// <param name="isNotNull">Adds NOT NULL constraint if true.</param>
    /// <param name="isUnique">Adds UNIQUE constraint if true.</param>
    /// <param name="defaultValue">Optional default value; written inline as a literal.</param>
    /// <returns>The current <see cref="CreateTableQueryBuilder"/> instance.</returns>
    /// <exception cref="SqlBuilderException">Thrown if <paramref name="columnName"/> is null or empty.</exception>
    public CreateTableQueryBuilder AddColumn(string columnName, string dataType, bool isNotNull = false,
        bool isUnique = false, object defaultValue = null)
    {
        // Only the column name is validated here.
        if (string.IsNullOrEmpty(columnName))
        {
            throw new SqlBuilderException("Column name cannot be empty.");
        }

        using ValueTypeStringBuilder columnDefinition = new();

        var upperDataType = dataType.ToUpper();
        columnDefinition.Append($"{Dialect.QuoteIdentifier(columnName)} {upperDataType}");
        columnDefinition.Append(isNotNull ? " NOT NULL" : " NULL");

        if (isUnique)
        {
            columnDefinition.Append(" UNIQUE");
        }

        if (defaultValue != null)
        {
            // Booleans are written inline, giving "DEFAULT True" or "DEFAULT False", which
            // PostgreSQL reads as boolean literals; every other value is written as an inline literal.
            if (defaultValue is bool value)
            {
                columnDefinition.Append($" DEFAULT {value}");
            }
            else
            {
                columnDefinition.Append($" DEFAULT {FormatDefaultLiteral(defaultValue)}");
            }
        }

        _columns.Add(columnDefinition.ToString());
        return this;
    }

    /// <summary>
    /// Adds a primary key column definition using SERIAL type.
    /// </summary>
    /// <param name="columnName">Column name for the primary key.</param>
    /// <returns>The current <see cref="CreateTableQueryBuilder"/> instance.</returns>
    public CreateTableQueryBuilder AddPrimaryKey(string columnName)
    {
        // SERIAL makes PostgreSQL create an integer sequence for the column, so inserts can omit
        // it. Each call adds another column definition.
        var primaryKey = $"{Dialect.QuoteIdentifier(columnName)} SERIAL PRIMARY KEY";
        _columns.Add(primaryKey);
        return this;
    }

    /// <summary>
    /// Adds a named primary key constraint to the table.
    /// </summary>
    /// <param name="constraintName">Name of the primary key constraint.</param>
    /// <param name="columns">Names of the columns that compose the primary key.</param>
    /// <returns>The current <see cref="CreateTableQueryBuilder"/> instance.</returns>
    public CreateTableQueryBuilder AddPrimaryKeyConstraint(string constraintName, params string[] columns)
    {
        // A composite key comes from passing several columns, e.g. ("pk_x", "a", "b") gives one
        // PRIMARY KEY over a and b in that order.
        if (columns == null || columns.Length == 0)
        {
            throw new SqlBuilderException("At least one column must be specified for the primary key.");
        }

        var columnList = columns.Select(c => Dialect.QuoteIdentifier(c));
        var constraintDefinition = $"CONSTRAINT {Dialect.QuoteIdentifier(constraintName)} PRIMARY KEY ({string.Join(", ", columnList)})";

        _columns.Add(constraintDefinition);
        return this;
    }

    /// <summary>
    /// Adds a foreign key constraint referencing another table.
    /// </summary>
    /// <param name="constraintName">Name of the foreign key constraint.</param>
    /// <param name="columnName">Column name in the current table.</param>
    /// <param name="referencedTable">Referenced table name.</param>
    /// <param name="onDelete">Action on DELETE (default is SET NULL).</param>
    /// <param name="onUpdate">Action on UPDATE (default is CASCADE).</param>
    /// <returns>The current <see cref="CreateTableQueryBuilder"/> instance.</returns>
    public CreateTableQueryBuilder AddForeignKeyConstraint(string constraintName, string columnName,
        string referencedTable, string onDelete = "SET NULL", string onUpdate = "CASCADE")
    {
        var constraint = Dialect.QuoteIdentifier(constraintName);
        var column = Dialect.QuoteIdentifier(columnName);

        // With no column list after the referenced table, PostgreSQL points the key at that
        // table's primary key. The table name and both actions are inserted as given.
        _columns.Add($"CONSTRAINT {constraint} FOREIGN KEY ({column}) REFERENCES {referencedTable} ON DELETE {onDelete} ON UPDATE {onUpdate}");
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
    /// Formats a default value as an inline SQL literal, since DDL takes no bind parameters.
    /// </summary>
    internal static string FormatDefaultLiteral(object value)
    {
        return value switch
        {
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
                => Convert.ToString(value, CultureInfo.InvariantCulture)!,
            _ => $"'{Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace("'", "''")}'"
        };
    }
    
    
        /// <summary>
        /// The table name here is passed separately and is not taken from WithTableName.
        /// </summary>
        public CreateTableQueryBuilder AddIndex(string tableName, string columnName, string indexName)
    {
        _indexes.Add(IndexHelper.CreateIndex(tableName, columnName, indexName));
        return this;
    }


    /// <summary>
    /// Generates the final CREATE TABLE SQL query.
    /// </summary>
    /// <returns>String containing the generated CREATE TABLE SQL.</returns>
    /// <exception cref="SqlBuilderException">Thrown if the table name was not specified.</exception>
    protected override string GenerateSql()
    {
        if (string.IsNullOrEmpty(_tableName))
        {
            throw new SqlBuilderException("Table name must be specified.");
        }
        
        // Index snippets follow the closing semicolon and are joined by a single space, so any
        // separator between them has to come from the snippets themselves. IF NOT EXISTS leaves an
        // existing table untouched, while the index statements still run.
        if(_indexes.Count > 0)
        {
            return $"CREATE TABLE IF NOT EXISTS {_tableName} ({string.Join(", ", _columns)}); {string.Join(" ", _indexes)}";
        }

        // With no columns added, this yields "()", which PostgreSQL accepts as a table with zero
        // columns.
        return $"CREATE TABLE IF NOT EXISTS {_tableName} ({string.Join(", ", _columns)});";
    }
}
