using System.Data.Common;
using System.Linq;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;

/// <summary>
/// Wrapper class that stores query parameters and a list of columns for each added filter.
/// It parameterizes values and supports a hierarchy of queries (full query + subqueries).
/// </summary>
public class QueryContext
{
    /// <summary>
    /// Dictionary mapping table names to their aliases.
    /// </summary>
    private readonly Dictionary<string, string> _tableAliases = new();

    /// <summary>
    /// List of parameters added to the query.
    /// </summary>
    private readonly List<DbParameter> _parameters = new();

    /// <summary>
    /// SQL dialect implementation used for formatting parameters and identifiers.
    /// </summary>
    private readonly ISqlDialect _dialect;

    /// <summary>
    /// Optional parent query context for subqueries.
    /// </summary>
    private readonly QueryContext _parentContext;

    /// <summary>
    /// DEPTH of the subquery.
    /// </summary>
    public readonly int depth;
    
    /// <summary>
    /// Initializes the QueryContext.
    /// </summary>
    /// <param name="dialect">SQL dialect for formatting.</param>
    /// <param name="parentContext">Optional parent query context for subqueries.</param>
    public QueryContext(ISqlDialect dialect, QueryContext parentContext = null)
    {
        _dialect = dialect;
        _parentContext = parentContext;
        // The root context has depth 0 and each nested context one more, e.g. a subquery inside a
        // subquery has depth 2. The depth is part of every generated alias.
        depth = parentContext != null ? parentContext.depth + 1 : 0;
    }

    /// <summary>
    /// Adds a parameter to the collection and returns its index.
    /// </summary>
    /// <param name="value">Parameter value.</param>
    /// <returns>Index of the added parameter.</returns>
    public int AddParameter(object value)
    {
        // Indexes start at 0 and equal the list position, so the n-th value added gets index n-1
        // and parameter names stay unique within this context.
        var paramIndex = _parameters.Count;
        _parameters.Add(_dialect.CreateParameter(paramIndex.ToString(), value));
        return paramIndex;
    }

    /// <summary>
    /// Returns all added parameters.
    /// </summary>
    /// <returns>Collection of added parameters.</returns>
    public IEnumerable<DbParameter> GetParameters()
    {
        return _parameters;
    }
    
    /// <summary>
    /// Registers an alias for a DB table object or returns the existing alias if already registered.
    /// </summary>
    /// <param name="tableName">Table name of the object.</param>
    /// <param name="alias">Optional alias for the table.</param>
    /// <returns>Alias for the table.</returns>
    public string RegisterTableAlias(string tableName, string? alias = null)
    {
        // A table already registered here keeps its first alias; a different alias passed later is
        // ignored.
        if (_tableAliases.TryGetValue(tableName, out var existingAlias)) return existingAlias;
        
        // When a parent query already uses the table and no alias is given, the distinct "h...h"
        // form is used so the inner alias cannot match the outer "t..." one.
        if (_parentContext != null && _parentContext.TableExists(tableName) && alias == null)
        {
            // Example: at depth 1, with no local aliases yet and a hash of 4821, the alias is
            // "h48211_1h".
            alias = $"h{GetStableHash(tableName)}{_tableAliases.Count + 1}_{depth}h";
        }
            
        // The default alias is "t", then the alias count plus one, then the depth; e.g. the second
        // table at depth 0 gets "t2_0".
        var tableAlias = alias ?? $"t{_tableAliases.Count + 1}_{depth}";
        _tableAliases[tableName] = tableAlias;
        return tableAlias;
    }

    /// <summary>
    /// Checks whether a table exists in the current alias dictionary,
    /// including checks up the parent hierarchy.
    /// </summary>
    /// <param name="tableName">Name of the table to check.</param>
    /// <returns>True if the table exists; otherwise, false.</returns>
    public bool TableExists(string tableName)
    {
        return _tableAliases.ContainsKey(tableName) || (_parentContext != null && _parentContext.TableExists(tableName));
    }
    
    /// <summary>
    /// Returns an alias for a table—either local or from the parent query if the entity is missing locally.
    /// </summary>
    /// <param name="tableName">Name of the table for which an alias is required.</param>
    /// <returns>Table alias or null if no alias is defined.</returns>
    public string GetTableAlias(string tableName)
    {
        // The lookup walks up through the parents, so an inner query resolves outer tables; null
        // means no context in the chain knows the table.
        return _tableAliases.TryGetValue(tableName, out var existingAlias) ? existingAlias : _parentContext?.GetTableAlias(tableName);
    }

    /// <summary>
    /// Computes a stable hash for a given string.
    /// </summary>
    /// <param name="str">Input string.</param>
    /// <returns>Integer hash value.</returns>
    private static int GetStableHash(string str)
    {
        // Unlike string.GetHashCode, this value does not change between process runs, so the same
        // name always yields the same alias.
        int hash = str.Aggregate(23, (current, c) => current * 31 + c);
        return Math.Abs(hash);
    }
}
