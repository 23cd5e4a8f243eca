/*
 * Builds CREATE INDEX IF NOT EXISTS and DROP INDEX IF EXISTS statements, inserting the table,
 * column and index names verbatim, without quoting.
 */
namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;

internal static class IndexHelper
{
    internal static string CreateIndex(string tableName, string columnName, string indexName)
    {
        return $"CREATE INDEX IF NOT EXISTS {indexName} ON {tableName} ({columnName});";
    }

    internal static string DeleteIndex(string indexName)
    {
        return $"DROP INDEX IF EXISTS {indexName};";
    }
}
