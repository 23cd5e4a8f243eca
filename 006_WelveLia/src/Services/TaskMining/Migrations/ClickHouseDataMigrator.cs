/*
 * Splits gray task records that mix several recorders on one day in PostgreSQL, then copies task
 * mining data into ClickHouse and builds the tables and views that classify activity time.
 * MigrateAsync runs the steps in a fixed order. The PostgreSQL split comes first, so copied events
 * carry the new record ids. The event copies and the full reloads of recorders and working
 * programs follow, and the mapping table and views that join them come last. Most ClickHouse
 * copies read PostgreSQL directly through the postgresql() table function, while working programs
 * go through Entity Framework and a bulk copy. Each run's outcome is upserted into
 * app_migration_status, which IsMigrationApplied creates and reads.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Infrastructure.Persistence.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelveLia.Services.TaskMining.Migrations;

/// <summary>
/// Keeps no per-run state: each step opens and disposes its own connections, and no field changes
/// after construction, so steps share only the settings and the two databases.
/// </summary>
public class ClickHouseDataMigrator : IClickHouseDataMigrator
{
    /// <summary>
    /// Row key in app_migration_status, written by ChangeMigrationStatus and read by
    /// IsMigrationApplied; changing it makes an already applied run look unapplied, because the
    /// lookup then finds no row.
    /// </summary>
    private const string MigrationName = "MigrateTmDataToClickhouse";
    /// <summary>
    /// Key of the Settings row whose Enabled value IsMigrationApplied reads before it checks the
    /// status table.
    /// </summary>
    private const int MonitoringSettingsKey = 9;
    
    /// <summary>
    /// Every ClickHouse step takes a fresh connection from this factory.
    /// </summary>
    private readonly ClickhouseConnectionFactory _connectionFactory;
    /// <summary>
    /// Source of the PostgreSQL connection string, used both for Npgsql connections and, through
    /// CreateStringConnectionToPostgres, for ClickHouse's remote reads.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly ILogger<ClickHouseDataMigrator> _logger;
    /// <summary>
    /// Used to open a scope for the working program load, so the scoped database context is created
    /// and disposed within that call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ClickHouseDataMigrator(
        IOptions<DatabaseSettings> databaseSettings,
        ILogger<ClickHouseDataMigrator> logger,
        ClickhouseConnectionFactory connectionFactory,
        IServiceScopeFactory scopeFactory)
    {
        _connectionFactory = connectionFactory;
        // The options value is read once here, so this instance keeps the settings it was built
        // with.
        _databaseSettings = databaseSettings.Value;
        _logger = logger;
        _scopeFactory = scopeFactory;
    }
    
    public async Task MigrateAsync()
    {
        _logger.LogInformation("Start migration task mining data to ClickHouse.");
        // Local start time, stored as started_at in the status row whether the run succeeds or
        // fails.
        var start = DateTime.Now;

        try
        {
            // Runs before any copy so the UserEvents copied below already carry the split record
            // ids.
            await FixPm_9242_OneGrayLogLogForMultipleRecordersPerDay();
            // Must precede the table steps, which create their tables in this ClickHouse database.
            await CreateDatabase();
            await MigrateUserEventsTable();
            await MigrateActivityEventsTable();
            await MigrateWorkingProgramsTable();
            await MigrateRecordersDepartmentsTable();
            // The views join ActivityEvents, TaskRecorders and WorkingPrograms, so they are
            // created only after those tables exist and are loaded.
            await CreateWorkingProgramsView();
            // Reached only when every step above finished without throwing.
            await ChangeMigrationStatus(true, start);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Error while migrate task mining data to clickhouse");
            // Records the failure with the same start time, then the rethrow lets the caller still
            // see the original exception.
            await ChangeMigrationStatus(false, start);
            throw;
        }
    }

    /// <summary>
    /// Moves each recorder's events out of gray task records that hold events from more than one
    /// recorder on the same day, giving each recorder and day its own new gray record. All
    /// statements share one transaction, so a failure anywhere rolls back every insert and update
    /// made here.
    /// </summary>
    public async Task FixPm_9242_OneGrayLogLogForMultipleRecordersPerDay()
    {
        // A fresh data source per call; it and its connection are disposed when the method
        // returns, which also ends the session and drops its temporary tables.
        await using var dataSource = NpgsqlDataSource.Create(_databaseSettings.ConnectionString);
        
        await using var connection = await dataSource.OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        
        // ProblemUtr lists each record and day whose metadata events name more than one distinct
        // recorder, for example record 40 with day D events from recorders 3 and 5.
        // RecorderDayGroups then holds one row per recorder and day over those events, here (3, D)
        // and (5, D), with the first and last user event time and the smallest old record id in
        // the group. Events without a recorder are left out.
        try
        {
            //Создаем временные таблицы:
            await ExecuteCommand(connection, transaction, @"CREATE TEMPORARY TABLE ""ProblemUtr"" AS
SELECT
    utr.""Id"" AS ""OldUtrId"",
    DATE_TRUNC('day', me.""EventTime"") AS ""Day""
FROM ""BusinessKit"".""UserTaskRecords"" utr
JOIN ""BusinessKit"".""MatadataEvents"" me ON me.""UserTaskRecordId"" = utr.""Id""
GROUP BY utr.""Id"", DATE_TRUNC('day', me.""EventTime"")
HAVING COUNT(DISTINCT me.""RecorderId"") > 1;");

            //группируем записи
            await ExecuteCommand(connection, transaction, @"CREATE TEMPORARY TABLE ""RecorderDayGroups"" AS
SELECT
    me.""RecorderId"",
    DATE_TRUNC('day', me.""EventTime"") AS ""Day"",
    MIN(ue.""EventTime"") AS ""MinEventTime"",
    MAX(ue.""EventTime"") AS ""MaxEventTime"",
    MIN(me.""UserTaskRecordId"") AS ""OldUtrId""
FROM ""BusinessKit"".""MatadataEvents"" me
JOIN ""BusinessKit"".""UserEvents"" ue ON ue.""MetadataId"" = me.""Id""
WHERE EXISTS (
    SELECT 1 FROM ""ProblemUtr"" p
    WHERE p.""OldUtrId"" = me.""UserTaskRecordId""
    AND p.""Day"" = DATE_TRUNC('day', me.""EventTime"")
)
AND me.""RecorderId"" IS NOT NULL
GROUP BY me.""RecorderId"", DATE_TRUNC('day', me.""EventTime"");");

            await ExecuteCommand(connection, transaction,
                @"CREATE INDEX ON ""RecorderDayGroups"" (""RecorderId"", ""Day"");");
            
            await ExecuteCommand(connection, transaction,
                @"CREATE INDEX ON ""RecorderDayGroups"" (""OldUtrId"");");
            
            // NewUtr links each new record id back to its recorder, day and old record. The INSERT
            // below adds one gray, non-enriched record per group, spanning its first to last user
            // event. The second statement finds those records again by that start and end time
            // with both flags, since the first insert does not return their ids.
            await ExecuteCommand(connection, transaction, @"CREATE TEMPORARY TABLE ""NewUtr"" (
    ""NewId"" SERIAL PRIMARY KEY,
    ""RecorderId"" INTEGER NOT NULL,
    ""Day"" DATE NOT NULL,
    ""OldUtrId"" INTEGER NOT NULL,
    ""StartTime"" TIMESTAMP WITH TIME ZONE NOT NULL,
    ""EndTime"" TIMESTAMP WITH TIME ZONE NOT NULL
);");
            
            //Вставка новых записей UserTaskRecords
            await ExecuteCommand(connection, transaction, @"INSERT INTO ""BusinessKit"".""UserTaskRecords"" (""IsGrayRecord"", ""IsEnrich"", ""StartTime"", ""EndTime"")
SELECT
    true,   -- IsGrayRecord = true т.к. миграция для серых записей
    false,  -- IsEnrich = false
    ""MinEventTime"",
    ""MaxEventTime""
FROM ""RecorderDayGroups"";

INSERT INTO ""NewUtr"" (""NewId"", ""RecorderId"", ""Day"", ""OldUtrId"", ""StartTime"", ""EndTime"")
SELECT
    new_utr.""Id"",
    rdg.""RecorderId"",
    rdg.""Day"",
    rdg.""OldUtrId"",
    new_utr.""StartTime"",
    new_utr.""EndTime""
FROM ""RecorderDayGroups"" rdg
JOIN ""BusinessKit"".""UserTaskRecords"" new_utr
    ON new_utr.""StartTime"" = rdg.""MinEventTime""
    AND new_utr.""EndTime"" = rdg.""MaxEventTime""
    AND new_utr.""IsGrayRecord"" = true
    AND new_utr.""IsEnrich"" = false;");

            // Re-points each metadata event of the old record that matches a new record's recorder
            // and day. It must run before the UserEvents update, which copies the record id from
            // these rows and only touches events whose metadata now points at a new record.
            await ExecuteCommand(connection, transaction, @"UPDATE ""BusinessKit"".""MatadataEvents"" me
SET ""UserTaskRecordId"" = nu.""NewId""
FROM ""NewUtr"" nu
WHERE
    me.""RecorderId"" = nu.""RecorderId""
    AND DATE_TRUNC('day', me.""EventTime"") = nu.""Day""
    AND me.""UserTaskRecordId"" = nu.""OldUtrId"";");
            
            //Обновление `UserEvents` в соответствии с новыми `UserTaskRecords`
            await ExecuteCommand(connection, transaction, @"UPDATE ""BusinessKit"".""UserEvents"" ue
SET ""UserTaskRecordId"" = me.""UserTaskRecordId""
FROM ""BusinessKit"".""MatadataEvents"" me
WHERE
    ue.""MetadataId"" = me.""Id""
    AND me.""UserTaskRecordId"" IN (SELECT ""NewId"" FROM ""NewUtr"");");
            
            // Committing makes the new records and all re-pointed events visible together.
            await transaction.CommitAsync();
            _logger.LogInformation("Migration for PM-9242 successfully applied.");
        }
        catch (Exception e)
        {
            // Undoes the inserted records as well as the updates, then rethrows so MigrateAsync
            // can record the failure.
            await transaction.RollbackAsync();
            _logger.LogError(e, "Error while trying apply migration for PM-9242.");
            throw;
        }
    }

    /// <summary>
    /// Runs one command text on the given connection inside the given transaction. The text may
    /// hold several statements, and the affected row count is discarded.
    /// </summary>
    private static async Task ExecuteCommand(NpgsqlConnection connection, NpgsqlTransaction transaction, string commandText)
    {
        await using var command = new NpgsqlCommand(commandText, connection, transaction);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Upserts the status row keyed by MigrationName, so repeated runs overwrite is_applied and
    /// both times instead of adding rows. It relies on app_migration_status already existing, which
    /// IsMigrationApplied creates.
    /// </summary>
    private async Task ChangeMigrationStatus(bool success, DateTime startAt)
    {
        await using var dataSource = NpgsqlDataSource.Create(_databaseSettings.ConnectionString);
        
        await using var connection = await dataSource.OpenConnectionAsync();

        var completedAt = DateTime.Now;
        // Parameters are positional, bound to $1 through $4 in the order added; the DO UPDATE
        // branch reuses $2 to $4.
        await using var updateStatusCommand = new NpgsqlCommand(@"INSERT INTO public.app_migration_status (migration_name, is_applied, started_at, completed_at)
VALUES ($1, $2, $3, $4)
ON CONFLICT (migration_name) DO UPDATE
SET is_applied = $2, started_at = $3, completed_at = $4;", connection)
        {
            Parameters =
            {
                new NpgsqlParameter { Value = MigrationName },
                new NpgsqlParameter { Value = success },
                new NpgsqlParameter { Value = startAt },
                new NpgsqlParameter { Value = completedAt }
            }
        };

        await updateStatusCommand.ExecuteNonQueryAsync();
    }

    private async Task CreateDatabase()
    {
        await _connectionFactory.CreateDatabaseIfNotExists();
    }
    
    /// <summary>
    /// Creates the ClickHouse UserEvents table if missing and copies PostgreSQL user events into
    /// it, with the whole INSERT ... SELECT running inside ClickHouse.
    /// </summary>
    private async Task MigrateUserEventsTable()
    {
        await using var connection = _connectionFactory.CreateConnection();

        await using var createTableCommand = connection.CreateCommand();
        // The enum numbers 0 to 6 are the stored values for each event type name. Sorting by
        // record and then time keeps each record's events together in time order, on the same pair
        // the copy below checks for duplicates.
        createTableCommand.CommandText = """
                                         CREATE TABLE IF NOT EXISTS UserEvents
                                         (
                                             `EventType`        Enum('LeftClick' = 0, 'LeftDblClick' = 1, 'RightClick' = 2, 'TypeInto' = 3, 'FocusChanged' = 4, 'MouseWheelUp' = 5, 'MouseWheelDown' = 6),
                                             `EventTime`        DateTime64(6, 'UTC'),
                                             `ProcessName`      String,
                                             `WindowTitle`      String,
                                             `ControlType`      LowCardinality(String),
                                             `ControlContent`   String,
                                             `XPath`            String,
                                             `X`                Int16,
                                             `Y`                Int16,
                                             `MetadataId`       UInt32,
                                             `UserTaskRecordId` UInt32
                                         )
                                         ENGINE = MergeTree
                                         PRIMARY KEY UserTaskRecordId
                                         ORDER BY (UserTaskRecordId, EventTime);
                                         """;

        await createTableCommand.ExecuteNonQueryAsync();
        
        // A postgresql() table function call for BusinessKit.UserEvents, used below as the source
        // table.
        var tableName = CreateStringConnectionToPostgres(_databaseSettings.ConnectionString, "UserEvents");
        
        // Rows already in this table, copied by an earlier run or written here since, are
        // skipped, so a rerun adds only the missing rows.
        var migrateDataQuery = @$"INSERT INTO UserEvents
SELECT ""EventType"",
       ""EventTime"",
       ""ProcessName"",
       ""WindowTitle"",
       ""ControlType"",
       ""ControlContent"",
       ""XPath"",
       ""X"",
       ""Y"",
       ""MetadataId"",
       ""UserTaskRecordId""
FROM {tableName}
WHERE (ifNull(""UserTaskRecordId"", 0), ""EventTime"") NOT IN (SELECT UserTaskRecordId, EventTime FROM UserEvents);";
        
        // ifNull turns a missing source record id into 0 so the pair can be compared with the
        // non-nullable UInt32 column of the target.
        await using var migrateDataCommand = connection.CreateCommand();
        migrateDataCommand.CommandText = migrateDataQuery;
        
        await migrateDataCommand.ExecuteNonQueryAsync();
        
        _logger.LogInformation("Data migration for UserEvents completed.");
    }

    /// <summary>
    /// Creates ActivityEvents and copies PostgreSQL activity events through the same remote read,
    /// giving each copied row a new random UUID.
    /// </summary>
    private async Task MigrateActivityEventsTable()
    {
        await using var connection = _connectionFactory.CreateConnection();

        await using var createTableCommand = connection.CreateCommand();
        // Sorting by recorder and then time matches the duplicate check below and the per-recorder
        // joins in the views; the counts and usage values are kept as UInt8 and Distance as
        // UInt16.
        createTableCommand.CommandText = """
                                         CREATE TABLE IF NOT EXISTS ActivityEvents (
                                           `Id` UUID,
                                           `TaskRecorderId` UInt16,
                                           `EventTime` DateTime64(6, 'UTC'),
                                           `PreviousEventTime` DateTime64(6, 'UTC'),
                                           `ProcessName` String,
                                           `ActiveWindow` String,
                                           `ClickCount` UInt8,
                                           `KeystrokesCount` UInt8,
                                           `Distance` UInt16,
                                           `IsBrowser` Bool,
                                           `CpuUsage` UInt8,
                                           `ExecutablePath` LowCardinality(String),
                                           `MemoryUsage` UInt8,
                                           `VersionApp` LowCardinality(String)
                                         )
                                         ENGINE = MergeTree
                                         PRIMARY KEY (TaskRecorderId)
                                         ORDER BY (TaskRecorderId, EventTime);
                                         """;

        await createTableCommand.ExecuteNonQueryAsync();
        
        var tableName = CreateStringConnectionToPostgres(_databaseSettings.ConnectionString, "ActivityEvents");
        
        // Ids are generated during the copy, so events already in this table, copied by an
        // earlier run or written here since, are skipped by recorder and time instead.
        // EventWorkingProgram rows are keyed by these ids.
        var migrateDataQuery = @$"INSERT INTO ActivityEvents
SELECT generateUUIDv4(),
       ""TaskRecorderId"",
       ""EventTime"",
       ""PreviousEventTime"",
       ""ProcessName"",
       ""ActiveWindow"",
       ""ClickCount"",
       ""KeystrokesCount"",
       ""Distance"",
       ""IsBrowser"",
       ""CpuUsage"",
       ""ExecutablePath"",
       ""MemoryUsage"",
       ""VersionApp""
FROM {tableName}
WHERE (ifNull(""TaskRecorderId"", 0), ""EventTime"") NOT IN (SELECT TaskRecorderId, EventTime FROM ActivityEvents);";
        
        await using var migrateDataCommand = connection.CreateCommand();
        migrateDataCommand.CommandText = migrateDataQuery;
        
        await migrateDataCommand.ExecuteNonQueryAsync();
        
        _logger.LogInformation("Data migration for ActivityEvents completed.");
    }

    /// <summary>
    /// Rebuilds WorkingPrograms on each call. It empties the table, loads every program with its
    /// departments and group through Entity Framework, and bulk-copies the rows.
    /// </summary>
    public async Task MigrateWorkingProgramsTable()
    {
        await using var connection = _connectionFactory.CreateConnection();

        await using var createTableCommand = connection.CreateCommand();
        // Departments stores department names, which the mapping view matches against a recorder's
        // Department with has(); Group is nullable for programs without one.
        createTableCommand.CommandText = """
                                         CREATE TABLE IF NOT EXISTS WorkingPrograms (
                                           `Id` UInt16,
                                           `ProcessName` String,
                                           `Name` String,
                                           `Description` String,
                                           `IsUrl` Bool,
                                           `ProgramSearchOption` UInt8,
                                           `Departments` Array(String),
                                           `Group` Nullable(String)
                                         )
                                         ENGINE = MergeTree
                                         PRIMARY KEY (Id)
                                         ORDER BY (Id);
                                         """;

        await createTableCommand.ExecuteNonQueryAsync();
        
        await using var cleanupTableCommand = connection.CreateCommand();
        cleanupTableCommand.CommandText = """
                                          TRUNCATE TABLE WorkingPrograms
                                          """;
        // Truncating first makes the load a full replacement, so programs removed from PostgreSQL
        // disappear here too.
        await cleanupTableCommand.ExecuteNonQueryAsync();
        
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();

        // Each row is an object array whose positions must match ColumnNames below. Id is cast to
        // ushort for UInt16, keeping its value only for ids 0 to 65535, and the search option is
        // cast to byte for UInt8. A program without departments gets an empty list, so its array
        // matches no recorder's department.
        var programs = await context.WorkingPrograms
            .Include(p => p.Departments)
            .Include(p => p.Group)
            .AsNoTracking()
            .Select(p => new object[]
            {
                (ushort)p.Id,
                p.ProcessName,
                p.Name,
                p.Description,
                p.IsUrl,
                (byte)p.ProgramSearchOption,
                p.Departments != null ? p.Departments.Select(d => d.Name).ToList() : new List<string>(),
                p.Group != null ? p.Group.Name : null
            })
            .ToListAsync();

        // The bulk copy below works on this connection, so it is opened before InitAsync.
        await connection.OpenAsync();

        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = "WorkingPrograms",
            ColumnNames =
            [
                "Id",
                "ProcessName",
                "Name",
                "Description",
                "IsUrl",
                "ProgramSearchOption",
                "Departments",
                "Group"
            ]
        };

        // InitAsync must run before WriteToServerAsync, preparing the copy for the named
        // destination columns.
        await bulkCopy.InitAsync();
        await bulkCopy.WriteToServerAsync(programs);

        _logger.LogInformation("Data migration for WorkingPrograms completed.");
    }
    
    /// <summary>
    /// Rebuilds TaskRecorders on each call by truncating it and copying every recorder's id, name
    /// and department from PostgreSQL.
    /// </summary>
    public async Task MigrateRecordersDepartmentsTable()
    {
        await using var connection = _connectionFactory.CreateConnection();
        
        await using var createTableCommand = connection.CreateCommand();
        createTableCommand.CommandText = """
                                         CREATE TABLE IF NOT EXISTS TaskRecorders (
                                             `Id` UInt16,
                                             `Name` String,
                                             `Department` String
                                         )
                                         ENGINE = MergeTree
                                         PRIMARY KEY (Id)
                                         ORDER BY (Id);
                                         """;
        await createTableCommand.ExecuteNonQueryAsync();
        
        await using var cleanupTableCommand = connection.CreateCommand();
        cleanupTableCommand.CommandText = """
                                          TRUNCATE TABLE TaskRecorders
                                          """;
        // Truncating first makes the copy a full replacement rather than an append.
        await cleanupTableCommand.ExecuteNonQueryAsync();
        
        // A postgresql() table function call for BusinessKit.TaskRecorders.
        var tableName = CreateStringConnectionToPostgres(_databaseSettings.ConnectionString, "TaskRecorders");
        
        var migrateDataQuery = @$"INSERT INTO TaskRecorders
SELECT ""Id"", ""Name"", ""Department""
FROM {tableName};";
        
        await using var migrateDataCommand = connection.CreateCommand();
        migrateDataCommand.CommandText = migrateDataQuery;
        
        await migrateDataCommand.ExecuteNonQueryAsync();
        
        _logger.LogInformation("Data migration for TaskRecorders completed.");
    }

    /// <summary>
    /// Creates the EventWorkingProgram mapping table, the refreshable materialized view that fills
    /// it, and two plain views for working hours and reporting.
    /// </summary>
    private async Task CreateWorkingProgramsView()
    {
        await using var connection = _connectionFactory.CreateConnection();

        await using var createTableCommand = connection.CreateCommand();
        createTableCommand.CommandText = """
                                         CREATE TABLE IF NOT EXISTS EventWorkingProgram
                                         (EventId UUID, WorkingProgramId UInt16)
                                             ENGINE = MergeTree
                                             PRIMARY KEY (EventId);
                                         """;
        // Created before the view because the materialized view writes TO this table; it holds one
        // row per event and matched program, keyed by event id.
        await createTableCommand.ExecuteNonQueryAsync();
        
        await using var createViewCommand = connection.CreateCommand();
        // Created with IF NOT EXISTS, and the two plain views below are created or replaced, so
        // a rerun passes this step. The refresh rebuilds the mapping into EventWorkingProgram
        // every 10 minutes. Search options 0 to 3 mean exact, prefix, contains and suffix matches
        // on the process name. Any other value never matches. One event can map to several
        // programs when several rules and departments match.
        createViewCommand.CommandText = """
                                        CREATE MATERIALIZED VIEW IF NOT EXISTS EventWorkingProgramMappingMv

                                        REFRESH EVERY 10 MINUTE TO EventWorkingProgram AS

                                        SELECT
                                            ae.Id AS EventId,
                                            wp.Id AS WorkingProgramId
                                        FROM
                                            ActivityEvents AS ae
                                        JOIN
                                            TaskRecorders AS tr ON ae.TaskRecorderId = tr.Id
                                        JOIN
                                            WorkingPrograms AS wp ON
                                            has(wp.Departments, tr.Department)
                                            AND
                                            CASE
                                                WHEN wp.ProgramSearchOption = 0 THEN ae.ProcessName = wp.ProcessName
                                                WHEN wp.ProgramSearchOption = 1 THEN startsWith(ae.ProcessName, wp.ProcessName)
                                                WHEN wp.ProgramSearchOption = 2 THEN position(ae.ProcessName, wp.ProcessName) > 0
                                                WHEN wp.ProgramSearchOption = 3 THEN endsWith(ae.ProcessName, wp.ProcessName)
                                                ELSE false
                                            END;
                                        """;
        await createViewCommand.ExecuteNonQueryAsync();
        
        await using var createViewCommand2 = connection.CreateCommand();
        // One row per recorder name, department and calendar date of its events, with the first
        // and last event time as the actual start and end. The planned start and end are fixed at
        // 5 and 15 hours after midnight of that date.
        createViewCommand2.CommandText = """
                                         CREATE OR REPLACE VIEW HoursOfWorkView AS
                                         SELECT
                                             tr.Name,
                                             tr.Department,
                                             toDate(ae.EventTime) AS `Date`,
                                             toDateTime(`Date`) + INTERVAL 5 HOUR AS StartWorkTimePlan,
                                             toDateTime(`Date`) + INTERVAL 15 HOUR AS EndWorkTimePlan,
                                             min(ae.EventTime) AS StartWorkTime,
                                             max(ae.EventTime) AS EndWorkTime
                                         FROM ActivityEvents AS ae
                                         JOIN TaskRecorders AS tr ON tr.Id = ae.TaskRecorderId
                                         GROUP BY
                                             `Date`,
                                             tr.Name,
                                             tr.Department;
                                         """;
        await createViewCommand2.ExecuteNonQueryAsync();
        
        // bi_view gives one row per activity event and matched program, so an event mapped to two
        // programs appears twice. It joins the recorder, the program and that day's
        // HoursOfWorkView row, and the window takes the next event time for the same recorder name
        // and date.
        await using var createViewCommand3 = connection.CreateCommand();
        // Duration is the gap to the next event in seconds, or 60 when there is none. For events
        // at 10:00:00 and 10:04:00 that gives 240 seconds, which is at most 300 and so counts as
        // active, or about 0.067 hours. Status is productive when active on a working program,
        // unproductive when active without one, and inactive for gaps over 300 seconds. Each of
        // the three time columns holds those hours only for its own status and 0 otherwise. Day
        // names run from Monday for 1 to Sunday for 7.
        createViewCommand3.CommandText = """
                                         CREATE OR REPLACE VIEW bi_view AS
                                         WITH
                                             t_events_with_next AS (
                                                 SELECT
                                                     ae.Id AS activity_id,
                                                     tr.Name AS `имя_пользователя`,
                                                     tr.Id AS `Код пользователя`,
                                                     tr.Department AS `отдел`,
                                                     ae.ProcessName AS `процесс`,
                                                     ae.ActiveWindow AS `активное_окно`,
                                                     wp.Name AS `программа`,
                                                     ae.ClickCount AS `количество_кликов`,
                                                     ae.ClickCount AS `кликов`,
                                                     ae.KeystrokesCount AS `нажатий_на_клавиши`,
                                                     ae.Distance AS `пробег_мыши`,
                                                     (ewp.EventId = ae.Id) AS `рабочая_программа`,
                                                     hw.Date AS `дата`,
                                                     hw.StartWorkTime AS `начало_работы`,
                                                     hw.EndWorkTime AS `окончание_работы`,
                                                     ae.EventTime AS `время_события`,
                                                     toFloat64(toUnixTimestamp(hw.EndWorkTime) - toUnixTimestamp(hw.StartWorkTime)) / 3600 AS `длительность_рабочего_дня`,

                                                     -- Используем современную оконную функцию для получения следующего события
                                                     any(toNullable(ae.EventTime)) OVER (
                                                         PARTITION BY tr.Name, hw.Date
                                                         ORDER BY ae.EventTime
                                                         ROWS BETWEEN 1 FOLLOWING AND 1 FOLLOWING
                                                     ) AS `время_следующего_события`

                                                 FROM ActivityEvents AS ae
                                                 JOIN TaskRecorders AS tr ON tr.Id = ae.TaskRecorderId
                                                 LEFT JOIN EventWorkingProgram AS ewp ON ae.Id = ewp.EventId
                                                 LEFT JOIN WorkingPrograms AS wp ON wp.Id = ewp.WorkingProgramId
                                                 LEFT JOIN HoursOfWorkView AS hw ON tr.Name = hw.Name AND tr.Department = hw.Department AND toDate(ae.EventTime) = hw.Date
                                         )
                                         -- Вычисляем все остальные поля на основе подготовленных данных
                                         SELECT
                                             *,
                                             -- Длительность в секундах
                                             ifNull(
                                                 dateDiff('second', `время_события`, `время_следующего_события`),
                                                 60
                                             ) AS `длительность_секунд`,

                                             -- Производные поля
                                             (`длительность_секунд` <= 300) AS `пользователь_активен`,
                                             toFloat64(`длительность_секунд`) / 3600 AS `длительность_в_часах`,
                                             toHour(`время_события`) AS `час`,
                                             multiIf(
                                                 toDayOfWeek(`время_события`) = 1, 'Понедельник',
                                                 toDayOfWeek(`время_события`) = 2, 'Вторник',
                                                 toDayOfWeek(`время_события`) = 3, 'Среда',
                                                 toDayOfWeek(`время_события`) = 4, 'Четверг',
                                                 toDayOfWeek(`время_события`) = 5, 'Пятница',
                                                 toDayOfWeek(`время_события`) = 6, 'Суббота',
                                                 'Воскресенье'
                                             ) AS `день_недели`,
                                             toHour(`время_события`) AS `шкала_времени`,

                                             -- Статус на основе активности и рабочей программы
                                             multiIf(
                                                 `рабочая_программа` AND `пользователь_активен`, 'продуктивное время',
                                                 (NOT `рабочая_программа`) AND `пользователь_активен`, 'непродуктивное время',
                                                 NOT `пользователь_активен`, 'неактивное состояние',
                                                 'неизвестно'
                                             ) AS `статус`,

                                             -- Распределение времени по категориям
                                             if(`статус` = 'продуктивное время', `длительность_в_часах`, 0) AS `время_продуктивной_работы`,
                                             if(`статус` = 'непродуктивное время', `длительность_в_часах`, 0) AS `время_непродуктивной_работы`,
                                             if(`статус` = 'неактивное состояние', `длительность_в_часах`, 0) AS `время_простоя`,

                                             1 AS _
                                         FROM t_events_with_next;
                                         """;
        await createViewCommand3.ExecuteNonQueryAsync();

        _logger.LogInformation("Creating tables and views completed.");
    }

    /// <summary>
    /// Asks ClickHouse to run the EventWorkingProgramMappingMv refresh now instead of waiting for
    /// its 10-minute schedule; the view must already exist, as CreateWorkingProgramsView creates
    /// it.
    /// </summary>
    public async Task ForceUpdateViews()
    {
        await using var connection = _connectionFactory.CreateConnection();
        
        await using var createTableCommand = connection.CreateCommand();
        createTableCommand.CommandText = """
                                         SYSTEM REFRESH VIEW EventWorkingProgramMappingMv;
                                         """;
        await createTableCommand.ExecuteNonQueryAsync();

        _logger.LogInformation("Views refresh requested.");
    }
    
    /// <summary>
    /// Returns the text of a ClickHouse postgresql() table function call, not a connection string.
    /// It takes host and port, database, user and password from the Npgsql connection string and
    /// adds the given table, with the schema fixed to BusinessKit. Each value is quoted and escaped
    /// before the result is interpolated into queries as a table source.
    /// </summary>
    private static string CreateStringConnectionToPostgres(string connectionString, string tableName)
    {
        var npgsqlBuilder = new NpgsqlConnectionStringBuilder(connectionString);
        var postgresUrl = $"""
                           postgresql(
                           '{EscapeLiteral(npgsqlBuilder.Host)}:{npgsqlBuilder.Port}',
                           '{EscapeLiteral(npgsqlBuilder.Database)}',
                           '{EscapeLiteral(tableName)}',
                           '{EscapeLiteral(npgsqlBuilder.Username)}',
                           '{EscapeLiteral(npgsqlBuilder.Password)}',
                           'BusinessKit'
                           )
                           """;

        return postgresUrl;
    }

    /// <summary>
    /// Escapes a value for a single-quoted ClickHouse string literal. Backslashes are doubled
    /// before quotes are escaped, so the backslash added for a quote is not doubled again: O'B\x
    /// becomes O\'B\\x. A null value stays null.
    /// </summary>
    private static string EscapeLiteral(string value)
    {
        return value?.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Reports whether the migration needs no run. If the monitoring setting's Enabled value parses
    /// as false, it returns true at once without touching the status table. Otherwise it creates
    /// app_migration_status if missing and returns its is_applied flag for MigrationName, or false
    /// when there is no row.
    /// </summary>
    public async Task<bool> IsMigrationApplied()
    {
        await using var dataSource = NpgsqlDataSource.Create(_databaseSettings.ConnectionString);
        
        await using var connection = await dataSource.OpenConnectionAsync();
        
        // The JSON operators pull settings.Enabled.value as json text, so a JSON string such as
        // "false" keeps its quotes, which the Trim below removes before parsing.
        await using var checkSystemSettingsTableCommand = new NpgsqlCommand(@$"SELECT ""Value""::json -> 'settings' -> 'Enabled' -> 'value'
FROM ""BusinessKit"".""Settings"" WHERE ""Key"" = $1;", connection)
        {
            Parameters =
            {
                new NpgsqlParameter { Value = MonitoringSettingsKey }
            }
        };
        
        var monitoringEnabled = await checkSystemSettingsTableCommand.ExecuteScalarAsync();
        // A missing row gives null and a non-boolean value fails TryParse; both fall through to
        // the status check, as does an Enabled value of true.
        if (monitoringEnabled is not null && bool.TryParse(monitoringEnabled.ToString()?.Trim('"'), out var result))
        {
            if(result == false)
                return true;
        }
        
        // Created here on every check, so the later ChangeMigrationStatus upsert finds the table.
        await using var createTableCommand = new NpgsqlCommand(@"CREATE TABLE IF NOT EXISTS public.app_migration_status(
     migration_name VARCHAR(255) PRIMARY KEY,
     is_applied BOOLEAN NOT NULL DEFAULT FALSE,
     started_at timestamp with time zone,
     completed_at timestamp with time zone DEFAULT NOW()
);", connection);

        await createTableCommand.ExecuteNonQueryAsync();
        
        await using var checkMigrationCommand = new NpgsqlCommand(@"SELECT is_applied FROM public.app_migration_status
WHERE migration_name = $1;", connection)
        {
            Parameters =
            {
                new NpgsqlParameter { Value = MigrationName }
            }
        };
        
        var value = await checkMigrationCommand.ExecuteScalarAsync();
        // With no row the scalar is null, giving false; is_applied is NOT NULL, so any found row
        // yields a bool.
        return value != null && (bool)value;
    }
}
