/*
 * Makes sure the PostgreSQL database named in a connection string exists, creating it if needed,
 * and returns true only when this call created it. It uses the same credentials to connect to the
 * postgres maintenance database, since the target database may not exist yet.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace WelveLia.Infrastructure.Persistence.Initialization;

internal static class PostgresDatabaseInitializer
{
    public static async Task<bool> CreateIfNotExistsAsync(
        string connectionString,
        CancellationToken token)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);

        string databaseName = builder.Database!;
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new InvalidOperationException(
                "PostgreSQL connection string must specify a database.");
        }

        builder.Database = "postgres";

        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        await connection.OpenAsync(token);

        await using var existsCommand = connection.CreateCommand();
        existsCommand.CommandText =
            "SELECT EXISTS(SELECT 1 FROM pg_database WHERE datname = @databaseName)";
        existsCommand.Parameters.AddWithValue("databaseName", databaseName);

        var existsResult = await existsCommand.ExecuteScalarAsync(token);
        // Any result other than boolean true, including null, falls through to creation.
        if (existsResult is bool dbExists && dbExists)
        {
            return false;
        }

        // The lookup binds the name as a parameter, but CREATE DATABASE accepts no parameters, so
        // here the name is inserted through QuoteIdentifier instead.
        using var commandBuilder = new NpgsqlCommandBuilder();
        await using var createCommand = connection.CreateCommand();
        createCommand.CommandText =
            "CREATE DATABASE " + commandBuilder.QuoteIdentifier(databaseName);

        try
        {
            await createCommand.ExecuteNonQueryAsync(token);
            return true;
        }
        catch (PostgresException ex) when (ex.SqlState == "42P04")
        {
            // Another process created the database in parallel.
            return false;
        }
    }
}
