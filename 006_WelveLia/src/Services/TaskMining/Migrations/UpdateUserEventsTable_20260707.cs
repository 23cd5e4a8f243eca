/*
 * Widens the EventType enum of the ClickHouse UserEvents table so that events of type
 * KeyboardShortcut can be stored, then logs the change.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

public class UpdateUserEventsTable_20260707(
    ClickhouseConnectionFactory connectionFactory,
    IOptions<DatabaseSettings> databaseSettings,
    ILogger<ManualMigration> logger
) : ManualMigration(connectionFactory, databaseSettings, logger)
{
    public override string Name => "20260707_UpdateUserEventsTable";
    public override int Order => 4;

    public override async Task Migrate()
    {
        await using var connection = ConnectionFactory.CreateConnection();

        // The new list repeats the names for values 0 through 6 and appends KeyboardShortcut = 7.
        // Rows already stored keep their numbers, so they read back under the same names as
        // before.
        await connection.ExecuteStatementAsync($@"ALTER TABLE UserEvents
MODIFY COLUMN `EventType`
Enum('LeftClick' = 0, 'LeftDblClick' = 1, 'RightClick' = 2, 'TypeInto' = 3, 'FocusChanged' = 4, 'MouseWheelUp' = 5, 'MouseWheelDown' = 6, 'KeyboardShortcut' = 7)");

        Logger.LogInformation("UserEvents updated with keyboard shortcuts type support.");
    }
}
