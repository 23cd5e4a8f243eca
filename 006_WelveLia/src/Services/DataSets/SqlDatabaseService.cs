/*
 * Runs raw SQL on the connection owned by an EF Core context and enlists each command in the
 * context's current transaction, if there is one. Raw statements therefore share a transaction
 * begun through the context with EF's own work. The three execute methods all prepare a command
 * the same way: add the parameters, open the connection if needed, attach the transaction, then
 * execute. A connection opened here is not closed by these methods and stays with the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.DataSets;

public class SqlDatabaseService : ISqlDatabaseService
{
    private readonly PSDatabaseContext _dbContext;

    public SqlDatabaseService(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    public string? SchemaName { get; set; }

    public async Task ExecuteNonQueryAsync(string sql, 
                                            CancellationToken cToken,
                                           IEnumerable<DbParameter>? parameters = null)
    {
        var connection = _dbContext.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        
        if (parameters != null)
        {
            foreach (var p in parameters) command.Parameters.Add(p);
        }

        // The context may hand over a closed connection; opening it here lets the command run
        // without EF having opened it first.
        if (command.Connection.State != System.Data.ConnectionState.Open)
            await command.Connection.OpenAsync(cToken);
        
        // Without this assignment, the command runs outside a transaction begun through the
        // context, and some providers reject a command that omits the connection's active
        // transaction. When there is no current transaction, the value is null.
        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();
        
        await command.ExecuteNonQueryAsync(cToken);
    }

    public async Task<object?> ExecuteScalarAsync(string sql, 
                                                   CancellationToken cToken,
                                                  IEnumerable<DbParameter>? parameters = null)
    {
        var connection = _dbContext.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        
        command.CommandText = sql;
        if (parameters != null)
        {
            foreach (var p in parameters) command.Parameters.Add(p);
        }

        if (command.Connection.State != System.Data.ConnectionState.Open)
            await command.Connection.OpenAsync(cToken);

        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();
        
        return await command.ExecuteScalarAsync(cToken);
    }

    public async Task<IEnumerable<Dictionary<string, object?>>> ExecuteQueryAsync(string sql, 
                                                                                   CancellationToken cToken,
                                                                                  IEnumerable<DbParameter>? parameters = null)
    {
        // All rows are read into memory before returning; a query that yields no rows returns an
        // empty list, not null.
        var results = new List<Dictionary<string, object?>>();
        
        var connection = _dbContext.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        
        command.CommandText = sql;
        if (parameters != null)
        {
            foreach (var p in parameters) command.Parameters.Add(p);
        }

        if (command.Connection.State != System.Data.ConnectionState.Open)
            await command.Connection.OpenAsync(cToken);

        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();

        await using var reader = await command.ExecuteReaderAsync(cToken);
        while (await reader.ReadAsync(cToken))
        {
            var row = new Dictionary<string, object?>();
            
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                // DBNull is turned into a C# null, so a NULL column yields row["Name"] = null
                // rather than DBNull.Value.
                object? value = await reader.IsDBNullAsync(i, cToken) ? null : reader.GetValue(i);

                // The indexer overwrites, so for duplicate column names such as "SELECT a.Id,
                // b.Id" only one "Id" key remains, holding the later column's value.
                row[columnName] = value;
            }
            
            results.Add(row);
        }
        
        return results;
    }
}
