/*
 * Abstract base for manual migrations: derived classes supply Name, Order and Migrate, while this
 * class tracks whether each one has run in a PostgreSQL table, public.app_migration_status.
 * IsMigrationApplied first reads a settings row and reports true when its Enabled value is false.
 * Otherwise it creates the status table if needed and reads the is_applied flag stored under Name.
 * ChangeMigrationStatus upserts that flag with its start and end times. Each call opens its own
 * data source and connection from DatabaseSettings.ConnectionString, and the ClickHouse connection
 * factory is only exposed to derived classes.
 */
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;

namespace WelveLia.Services.TaskMining.Migrations.Base;

public abstract class ManualMigration
{
    protected readonly ClickhouseConnectionFactory ConnectionFactory;
    protected readonly DatabaseSettings DatabaseSettings;
    protected readonly ILogger<ManualMigration> Logger;
    
    public abstract string Name { get; }
    public abstract int Order { get; }
    public abstract Task Migrate();

    protected ManualMigration(
        ClickhouseConnectionFactory connectionFactory,
        IOptions<DatabaseSettings> databaseSettings,
        ILogger<ManualMigration> logger)
    {
        ConnectionFactory = connectionFactory;
        DatabaseSettings = databaseSettings.Value;
        Logger = logger;
    }
    
    /// <summary>
    /// Returns true in two cases: the settings row's Enabled value is false, or a status row for
    /// Name has is_applied true. A missing settings row, an unparsable value or a missing status
    /// row all lead to false.
    /// </summary>
    public async Task<bool> IsMigrationApplied()
    {
        await using var dataSource = NpgsqlDataSource.Create(DatabaseSettings.ConnectionString);
        await using var connection = await dataSource.OpenConnectionAsync();
        
        await using (var queryCommand = new NpgsqlCommand(@"SELECT ""Value""::json -> 'settings' -> 'Enabled' -> 'value' 
FROM ""BusinessKit"".""Settings"" WHERE ""Key"" = $1;", connection))
        {
            var param1 = new NpgsqlParameter { Value = (int)WelveLia.Domain.Core.Settings.Enums.SettingsKey.processmining };
            queryCommand.Parameters.Add(param1);
            
            var existingValue = await queryCommand.ExecuteScalarAsync();
            // Trimming the double quotes lets bool.TryParse read the value whether it is stored as
            // a JSON boolean or as a quoted string.
            if (existingValue is not null && bool.TryParse(existingValue.ToString()?.Trim('"'), out var existingValueAsBool) && existingValueAsBool == false)
            {
                return true;
            }
        }
        
        // The table is created on demand so that the select below still works on a database where
        // no status has been recorded yet.
        await using (var checkTableCommand = new NpgsqlCommand(@"CREATE TABLE IF NOT EXISTS public.app_migration_status(
     migration_name VARCHAR(255) PRIMARY KEY,
     is_applied BOOLEAN NOT NULL DEFAULT FALSE,
     started_at timestamp with time zone,
     completed_at timestamp with time zone DEFAULT NOW()
);", connection))
        {
            await checkTableCommand.ExecuteNonQueryAsync();
        }
        
        await using (var selectCommand = new NpgsqlCommand(
            @"SELECT is_applied FROM public.app_migration_status
WHERE migration_name = $1;", connection))
        {
            var param1 = new NpgsqlParameter { Value = Name };
            selectCommand.Parameters.Add(param1);

            // A missing row and a NULL column both give null here, and both count as not applied.
            var queryResult = (await selectCommand.ExecuteScalarAsync()) as bool?;
            return queryResult is not null && queryResult == true;
        }
    }

    /// <summary>
    /// The upsert is keyed on migration_name, so the first call inserts a row and later calls
    /// overwrite the flag and both timestamps.
    /// </summary>
    public async Task ChangeMigrationStatus(bool success, DateTime startAt)
    {
        await using var dataSource = NpgsqlDataSource.Create(DatabaseSettings.ConnectionString);
        await using var connection = await dataSource.OpenConnectionAsync();
        // The end time is taken here as local time, while the start time comes from the caller.
        var completedAt = DateTime.Now;
        await using (var updateStatusCommand = new NpgsqlCommand(
            @"INSERT INTO public.app_migration_status (migration_name, is_applied, started_at, completed_at) 
VALUES ($1, $2, $3, $4)
ON CONFLICT (migration_name) DO UPDATE 
SET is_applied = $2, started_at = $3, completed_at = $4;", connection))
        {
            var param1 = new NpgsqlParameter { Value = Name };
            updateStatusCommand.Parameters.Add(param1);

            var param2 = new NpgsqlParameter { Value = success };
            updateStatusCommand.Parameters.Add(param2);
            
            var param3 = new NpgsqlParameter { Value = startAt };
            updateStatusCommand.Parameters.Add(param3);
            
            var param4 = new NpgsqlParameter { Value = completedAt };
            updateStatusCommand.Parameters.Add(param4);
            
            await updateStatusCommand.ExecuteNonQueryAsync();
        }
    }
}
