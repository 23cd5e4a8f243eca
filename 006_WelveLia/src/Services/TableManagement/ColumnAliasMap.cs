using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Services.TableManagement;

/// <summary>
/// Maps full column names that may contain dots or other special characters
/// to short SQL-safe aliases ("c0", "c1", …) and restores the full names
/// in result rows.
/// </summary>
internal sealed class ColumnAliasMap
{
    private readonly List<(string alias, string fullName)> _columns = new();
    private readonly Dictionary<string, string> _aliasByFullName = new();

    public string Register(string fullName)
    {
        // Alias index follows registration order, so the third name gets "c2". Registering a name
        // again adds another alias and points the lookup at the newest one.
        var alias = $"c{_columns.Count}";
        _columns.Add((alias, fullName));
        _aliasByFullName[fullName] = alias;
        return alias;
    }

    /// <summary>
    /// Unregistered names pass through unchanged.
    /// </summary>
    public string ResolveAlias(string columnName) =>
        _aliasByFullName.GetValueOrDefault(columnName, columnName);

    public IEnumerable<Dictionary<string, object>> RestoreFullNames(
        IEnumerable<Dictionary<string, object>> rows) =>
        rows.Select(row =>
        {
            var d = new Dictionary<string, object>(row.Count);
            // Keys without a registered alias are dropped, and ToList reads every row immediately.
            foreach (var (alias, fullName) in _columns)
            {
                if (row.TryGetValue(alias, out var v)) d[fullName] = v;
            }
            return d;
        }).ToList();
}
