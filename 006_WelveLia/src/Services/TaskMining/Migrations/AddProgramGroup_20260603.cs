/*
 * Adds a nullable Group column to the WorkingPrograms table in ClickHouse as a manual migration,
 * using the connection factory inherited from ManualMigration.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

public class AddProgramGroup_20260603(
    ClickhouseConnectionFactory connectionFactory,
    IOptions<DatabaseSettings> databaseSettings,
    ILogger<ManualMigration> logger
) : ManualMigration(connectionFactory, databaseSettings, logger)
{
    public override string Name => "20260318_AddProgramGroup";
    public override int Order => 5;

    public override async Task Migrate()
    {
        await using var connection = ConnectionFactory.CreateConnection();

        // IF NOT EXISTS means a repeat run leaves the table as it is. Because the column is
        // Nullable(String), rows written before it read as NULL.
        await connection.ExecuteStatementAsync($@" ALTER TABLE WorkingPrograms ADD COLUMN IF NOT EXISTS Group Nullable(String);");
    }
}
