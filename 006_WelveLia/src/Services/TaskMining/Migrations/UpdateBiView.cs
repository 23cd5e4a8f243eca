/*
 * Defines the ClickHouse view bi_view, which turns raw activity events into one row per event for
 * BI reports, with user, program, working-day and time-spent fields. Migrate opens a connection
 * from the inherited factory, sends a single CREATE OR REPLACE VIEW statement and logs once it
 * completes. UpdateBiView_20251219 and UpdateBiView_20260318 replace the same view, so whichever
 * of them runs last sets its shape.
 */
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

public class UpdateBiView(
    ClickhouseConnectionFactory connectionFactory,
    IOptions<DatabaseSettings> databaseSettings,
    ILogger<ManualMigration> logger
) : ManualMigration(connectionFactory, databaseSettings, logger)
{
    public override string Name => "20251908_UpdateBiView";
    public override int Order => 1;

    public override async Task Migrate()
    {
        await using var connection = ConnectionFactory.CreateConnection();

        // Before any time logic, the view doubles each backslash and each '//' pair in the
        // recorder name. It shows the process name as the program when no working program name is
        // linked to the event.
        await using var createViewCommand = connection.CreateCommand();
        // The window any() over ROWS BETWEEN 1 FOLLOWING AND 1 FOLLOWING reads the next event time
        // within the same user name and work date. The last event of a partition falls back to its
        // own time, so its gap is 0 seconds. A gap of up to 300 seconds counts as active. For
        // example, events at 10:00:00 and 10:03:00 give 180 s, or 0.05 h. That time is productive
        // when the event links to a nonzero WorkingProgramId and unproductive otherwise. A 600 s
        // gap is inactive and lands in idle time.
        createViewCommand.CommandText = @"CREATE OR REPLACE VIEW bi_view AS
WITH
   t_events_with_next AS (
       SELECT
           ae.Id AS activity_id,
           replaceAll(replaceAll(tr.Name, '\\', '\\\\'), '//', '////') AS `имя_пользователя`,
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

           -- Используем современную оконную функцию для получения следующего события
           ifNull(
             any(CAST(ae.EventTime, 'Nullable(DateTime)'))
             OVER (PARTITION BY tr.Name,
             hw.Date ORDER BY ae.EventTime ASC ROWS BETWEEN 1 FOLLOWING AND 1 FOLLOWING),
             ae.EventTime) AS `время_следующего_события`

       FROM ActivityEvents AS ae
       INNER JOIN TaskRecorders AS tr ON tr.Id = ae.TaskRecorderId
       LEFT JOIN EventWorkingProgram AS ewp ON ae.Id = ewp.EventId
       LEFT JOIN WorkingPrograms AS wp ON wp.Id = ewp.WorkingProgramId
       LEFT JOIN HoursOfWorkView AS hw ON tr.Name = hw.Name AND toDate(ae.EventTime) = hw.Date
   )
-- Вычисляем все остальные поля на основе подготовленных данных
SELECT
   activity_id,
    `имя_пользователя`,
    `Код пользователя`,
    `отдел`,
    `процесс`,
    `активное_окно`,
    if((`программа` IS NULL) OR (`программа` = ''), `процесс`, `программа`) AS `программа`,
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
    ifNull(dateDiff('second', `время_события`, `время_следующего_события`), 60) AS `длительность_секунд`,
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
    multiIf((`рабочая_программа` != 0) AND `пользователь_активен`, 'продуктивное время',(`рабочая_программа` = 0) AND `пользователь_активен`,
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

    1 AS _
FROM t_events_with_next;";

        // CREATE OR REPLACE lets this statement run again without error, with each run simply
        // redefining the view.
        await createViewCommand.ExecuteNonQueryAsync();

        Logger.LogInformation("bi_view updated.");
    }
}
