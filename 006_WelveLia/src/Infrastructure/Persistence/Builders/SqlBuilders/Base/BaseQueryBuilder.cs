using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using System.Data.Common;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;

/// <summary>
/// Abstract base class for SQL query builders, providing common functionality for building SQL queries.
/// </summary>
public abstract class BaseQueryBuilder
{
    /// <summary>
    /// SQL dialect implementation for formatting identifiers and parameters.
    /// </summary>
    protected readonly ISqlDialect Dialect;

    /// <summary>
    /// Indicates whether Build() was already called.
    /// </summary>
    private bool _isBuildCalled;

    /// <summary>
    /// SQL query type.
    /// </summary>
    protected abstract SqlQueryType SqlQueryType { get; }

    /// <summary>
    /// Gets all parameters used in the query.
    /// </summary>
    /// <returns>Collection of DB parameters.</returns>
    public abstract IEnumerable<DbParameter> GetParameters();

    /// <summary>
    /// Generates the SQL query string.
    /// </summary>
    /// <returns>SQL as a string.</returns>
    protected abstract string GenerateSql();

    /// <summary>
    /// Initializes the builder with the specified SQL dialect.
    /// </summary>
    /// <param name="dialect">SQL dialect implementation.</param>
    protected BaseQueryBuilder(ISqlDialect dialect)
    {
        Dialect = dialect;
    }

    /// <summary>
    /// Resets the builder to its initial state.
    /// </summary>
    protected virtual void Reset()
    {
        // Clearing the flag is what lets a reset builder call Build again.
        _isBuildCalled = false;
    }

    /// <summary>
    /// Builds the SQL expression starting at the root level.
    /// </summary>
    /// <returns>SQL string.</returns>
    /// <exception cref="SqlBuilderException">Thrown if query is empty.</exception>
    public string Build()
    {
        // Each builder builds once; a second call throws until Reset clears the flag.
        if (_isBuildCalled)
        {
            throw new SqlBuilderException("The query has already been built.");
        }

        // The flag is set before GenerateSql runs, so a builder whose GenerateSql throws still
        // counts as built.
        _isBuildCalled = true;

        string query = GenerateSql();
        return ValidateSql(query);
    }

    /// <summary>
    /// Builds a raw SQL query.
    /// </summary>
    /// <param name="rawSql">SQL string.</param>
    /// <returns>SQL string.</returns>
    /// <exception cref="SqlBuilderException">Thrown if query is empty.</exception>
    public static string Build(string rawSql)
    {
        // Only null and empty strings are rejected; whitespace-only SQL passes.
        return ValidateSql(rawSql);
    }

    /// <summary>
    /// Validates that SQL is not empty.
    /// </summary>
    /// <param name="sql">SQL string.</param>
    /// <returns>Validated SQL string.</returns>
    /// <exception cref="SqlBuilderException">Thrown if query is empty.</exception>
    private static string ValidateSql(string sql)
    {
        if (string.IsNullOrEmpty(sql))
        {
            throw new SqlBuilderException("The query is empty.");
        }

        return sql;
    }

    /// <summary>
    /// Adds an alias if provided.
    /// </summary>
    /// <param name="alias">Alias name.</param>
    /// <returns>SQL alias string.</returns>
    protected string WithAlias(string alias)
    {
        // A null alias adds nothing, so callers can append the result unconditionally.
        return alias == null ? "" : " AS " + Dialect.TryQuoteIdentifier(alias);
    }
}
