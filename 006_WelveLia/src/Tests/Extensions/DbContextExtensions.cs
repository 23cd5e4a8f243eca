/*
 * Test helpers that read the PostgreSQL schema named by SQL.SchemaName. One lists its table names
 * from pg_tables, and the other returns every row of a table as column-name-to-value dictionaries.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Contracts;
using WelveLia.Infrastructure.Persistence.Context;
using System.Data;

namespace WelveLia.Tests.Extensions;

public static class DbContextExtensions
{
    public static async Task<List<string>> GetTableNamesAsync(this PSDatabaseContext dbContext)
    {
        // The column is aliased "Value" because SqlQueryRaw for a scalar type maps the column
        // named Value.
        var sql = $"""
            SELECT tablename AS "Value"
            FROM pg_tables
            WHERE schemaname = '{SQL.SchemaName}'
            """;

        var tableNames = await dbContext.Database
            .SqlQueryRaw<string>(sql)
            .ToListAsync();

        return tableNames;
    }


    public static async Task<List<Dictionary<string, object?>>> GetTableRowsAsync(this DbContext dbContext, string tableName)
    {
        // Doubling embedded double quotes keeps the name a single quoted identifier, so a"b
        // becomes "a""b".
        var quotedTableName = tableName?.Replace("\"", "\"\"");
        var sql = $"SELECT * FROM \"{SQL.SchemaName}\".\"{quotedTableName}\"";

        var result = new List<Dictionary<string, object?>>();

        await using var command = dbContext.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;

        if (command.Connection!.State != ConnectionState.Open)
        {
            await command.Connection.OpenAsync();
        }

        try
        {
            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, object?>();

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Null columns come back as DBNull.Value, and a repeated column name keeps the
                    // later value.
                    row[reader.GetName(i)] = reader.GetValue(i);
                }

                result.Add(row);
            }
        }
        finally
        {
            // The connection is closed here whether or not it was already open when the method
            // began.
            await command.Connection.CloseAsync();
        }

        return result;
    }
}
