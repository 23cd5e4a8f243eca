/*
 * Replaces bi_view with a definition that declares every output column with its ClickHouse type.
 * It adds CPU, memory and app version fields taken straight from ActivityEvents. Migrate opens a
 * connection, runs one CREATE OR REPLACE VIEW command and logs when it finishes. The time logic
 * matches UpdateBiView: it finds the next event per user and day, counts gaps of up to 300 seconds
 * as active, and sorts each gap into productive, unproductive or idle time.
 */
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

/// <summary>
/// Follows the same ManualMigration pattern as UpdateBiView and differs only in the SQL it sends.
/// </summary>
public class UpdateBiView_20251219(
    ClickhouseConnectionFactory connectionFactory,
    IOptions<DatabaseSettings> databaseSettings,
    ILogger<ManualMigration> logger
) : ManualMigration(connectionFactory, databaseSettings, logger)
{
    public override string Name => "20251219_UpdateBiView";
    public override int Order => 2;

    public override async Task Migrate()
    {
        // The connection is disposed by await using when Migrate returns, including when the
        // command throws.
        await using var connection = ConnectionFactory.CreateConnection();

        await using var createViewCommand = connection.CreateCommand();
        // The parenthesised list pairs each selected column, in select order, with a declared
        // type. The view therefore reports fixed types, such as UInt8 for click and keystroke
        // counts and DateTime64(6, 'UTC') for the time fields. When no working program name is
        // linked, the program falls back to the part of the process name before the first '/'.
        // splitByChar returns a 1-based array, so 'chrome/tab' becomes 'chrome', and a name
        // without '/' stays whole. The last event of a user's day still takes its own time as the
        // next one, which gives a 0-second gap.
        createViewCommand.CommandText = @"CREATE OR REPLACE VIEW bi_view
(
    `activity_id` UUID,
    `имя_пользователя` String,
    `Код пользователя` UInt16,
    `отдел` String,
    `процесс` String,
    `активное_окно` String,
    `программа` String,
    `количество_кликов` UInt8,
    `кликов` UInt8,
    `нажатий_на_клавиши` UInt8,
    `пробег_мыши` UInt16,
    `рабочая_программа` UInt8,
    `дата` Date,
    `начало_работы` DateTime64(6, 'UTC'),
    `окончание_работы` DateTime64(6, 'UTC'),
    `время_события` DateTime64(6, 'UTC'),
    `длительность_рабочего_дня` Float64,
    `время_следующего_события` DateTime64(6, 'UTC'),
    `длительность_секунд` Int64,
    `пользователь_активен` UInt8,
    `длительность_в_часах` Float64,
    `час` UInt8,
    `день_недели` String,
    `шкала_времени` UInt8,
    `статус` String,
    `время_продуктивной_работы` Float64,
    `время_непродуктивной_работы` Float64,
    `время_простоя` Float64,
    `_` UInt8,
    `CPU` UInt8,
    `Память` UInt8,
    `Версия` String
)
AS WITH t_events_with_next AS
    (
        SELECT
            ae.Id AS activity_id,
            replaceAll(replaceAll(tr.Name,
 '\\',
 '\\\\'),
 '//',
 '////') AS `имя_пользователя`,
            tr.Id AS `Код пользователя`,
            tr.Department AS `отдел`,
            ae.ProcessName AS `процесс`,
            ae.ActiveWindow AS `активное_окно`,
            wp.Name AS `программа`,
            ae.ClickCount AS `количество_кликов`,
            ae.ClickCount AS `кликов`,
            ae.KeystrokesCount AS `нажатий_на_клавиши`,
            ae.Distance AS `пробег_мыши`,
            ifNull(ewp.WorkingProgramId != 0, 0) AS `рабочая_программа`,
            hw.Date AS `дата`,
            hw.StartWorkTime AS `начало_работы`,
            hw.EndWorkTime AS `окончание_работы`,
            ae.EventTime AS `время_события`,
            toFloat64(toUnixTimestamp(hw.EndWorkTime) - toUnixTimestamp(hw.StartWorkTime)) / 3600 AS `длительность_рабочего_дня`,
            ifNull(any(CAST(ae.EventTime,
 'Nullable(DateTime)')) OVER (PARTITION BY tr.Name,
 hw.Date ORDER BY ae.EventTime ASC ROWS BETWEEN 1 FOLLOWING AND 1 FOLLOWING),
 ae.EventTime) AS `время_следующего_события`,
            ae.CpuUsage AS CPU,
            ae.MemoryUsage AS `Память`,
            ae.VersionApp AS `Версия`
        FROM ActivityEvents AS ae
        INNER JOIN TaskRecorders AS tr ON tr.Id = ae.TaskRecorderId
        LEFT JOIN EventWorkingProgram AS ewp ON ae.Id = ewp.EventId
        LEFT JOIN WorkingPrograms AS wp ON wp.Id = ewp.WorkingProgramId
        LEFT JOIN HoursOfWorkView AS hw ON (tr.Name = hw.Name) AND (toDate(ae.EventTime) = hw.Date)
    )
SELECT
    activity_id,
    `имя_пользователя`,
    `Код пользователя`,
    `отдел`,
    `процесс`,
    `активное_окно`,
    if((`программа` IS NULL) OR (`программа` = ''),
 splitByChar('/',
 `процесс`)[1],
 `программа`) AS `программа`,
    `количество_кликов`,
    `кликов`,
    `нажатий_на_клавиши`,
    `пробег_мыши`,
    `рабочая_программа`,
    `дата`,
    `начало_работы`,
    `окончание_работы`,
    `время_события`,
    `длительность_рабочего_дня`,
    `время_следующего_события`,
    ifNull(dateDiff('second',
 `время_события`,
 `время_следующего_события`),
 60) AS `длительность_секунд`,
    `длительность_секунд` <= 300 AS `пользователь_активен`,
    toFloat64(`длительность_секунд`) / 3600 AS `длительность_в_часах`,
    toHour(`время_события`) AS `час`,
    multiIf(toDayOfWeek(`время_события`) = 1,
 'Понедельник',
 toDayOfWeek(`время_события`) = 2,
 'Вторник',
 toDayOfWeek(`время_события`) = 3,
 'Среда',
 toDayOfWeek(`время_события`) = 4,
 'Четверг',
 toDayOfWeek(`время_события`) = 5,
 'Пятница',
 toDayOfWeek(`время_события`) = 6,
 'Суббота',
 'Воскресенье') AS `день_недели`,
    toHour(`время_события`) AS `шкала_времени`,
    multiIf((`рабочая_программа` != 0) AND `пользователь_активен`,
 'продуктивное время',
 (`рабочая_программа` = 0) AND `пользователь_активен`,
 'непродуктивное время',
 NOT `пользователь_активен`,
 'неактивное состояние',
 'неизвестно') AS `статус`,
    if(`статус` = 'продуктивное время',
 `длительность_в_часах`,
 0) AS `время_продуктивной_работы`,
    if(`статус` = 'непродуктивное время',
 `длительность_в_часах`,
 0) AS `время_непродуктивной_работы`,
    if(`статус` = 'неактивное состояние',
 `длительность_в_часах`,
 0) AS `время_простоя`,
    1 AS _,
    CPU,
    `Память`,
    `Версия`
FROM t_events_with_next;";

        // Only the view definition is stored here; ClickHouse evaluates the stored query each time
        // bi_view is read.
        await createViewCommand.ExecuteNonQueryAsync();

        Logger.LogInformation("bi_view updated.");
    }
}
