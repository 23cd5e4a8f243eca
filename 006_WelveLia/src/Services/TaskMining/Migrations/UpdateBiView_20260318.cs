/*
 * Adds work-calendar and absence data to reporting. It creates the recorder_calendar and
 * recorder_absences tables, redefines HoursOfWorkView with planned start and end times from the
 * calendar, and replaces bi_view. In the new bi_view each event carries calendar flags and its
 * highest-priority absence, and its time is split by clock hour. Migrate sends four statements on
 * one connection in a fixed order (tables, then HoursOfWorkView, then bi_view) because each later
 * statement selects from objects the earlier ones create or redefine. The tables use IF NOT EXISTS
 * and the views use CREATE OR REPLACE, so a repeat run keeps existing tables and redefines the
 * views.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

public class UpdateBiView_20260318(
    ClickhouseConnectionFactory connectionFactory,
    IOptions<DatabaseSettings> databaseSettings,
    ILogger<ManualMigration> logger
) : ManualMigration(connectionFactory, databaseSettings, logger)
{
    public override string Name => "20260318_UpdateBiView";
    public override int Order => 3;

    /// <summary>
    /// Inside bi_view, the last event of a user's day now takes its own time plus 60 seconds as its
    /// next time, so it counts one minute instead of zero. A program with no linked name falls back
    /// to the process name up to the first '/' or ':', so 'app:main' gives 'app'. The час column
    /// follows each hour chunk, while шкала_времени keeps the event's own hour.
    /// </summary>
    public override async Task Migrate()
    {
        // One connection serves all four statements and is disposed when Migrate returns.
        await using var connection = ConnectionFactory.CreateConnection();

        // Holds calendar rows keyed by recorder and date. ReplacingMergeTree collapses rows
        // sharing that key during merges, and bi_view reads the table with FINAL to see them
        // collapsed. Times are HH:MM strings: hours come from characters 1–2 and minutes from 4–5,
        // so '09:30' is 9*60+30 = 570 minutes. In bi_view, has_row tells a missing row, which
        // counts as a working day, from a non-working one. An event is in working hours or in the
        // break when its minute of day lies in [start, end); with 09:00–18:00, 17:59 is inside and
        // 18:00 is not.
        await connection.ExecuteStatementAsync("""
                                               CREATE TABLE IF NOT EXISTS recorder_calendar
                                               (
                                                   `recorder_id`   UInt16,
                                                   `date`          Date,
                                                   `is_working`    Bool,
                                                   `working_start` Nullable(String),
                                                   `working_end`   Nullable(String),
                                                   `break_start`   Nullable(String),
                                                   `break_end`     Nullable(String)
                                               )
                                               ENGINE = ReplacingMergeTree
                                               PRIMARY KEY (recorder_id, date)
                                               ORDER BY (recorder_id, date);
                                               """);

        // The sort key holds recorder, start and end, so rows sharing all three collapse to one on
        // merges. bi_view matches an event when start <= EventTime < end. Where several absences
        // overlap, t_best_absences keeps the lowest rank: 1 for 'Vacation', 2 for is_productive
        // false, 3 otherwise. An event inside both a vacation and a productive absence therefore
        // reports the vacation. Events with no match get an empty or NULL type, which ifNull maps
        // to not in absence, empty type and name, and a false productive flag.
        await connection.ExecuteStatementAsync("""
                                               CREATE TABLE IF NOT EXISTS recorder_absences
                                               (
                                                   `recorder_id`    UInt16,
                                                   `absence_type`   String,
                                                   `absence_name`   Nullable(String),
                                                   `is_productive`  Bool DEFAULT false,
                                                   `start`          DateTime64(6, 'UTC'),
                                                   `end`            DateTime64(6, 'UTC')
                                               )
                                               ENGINE = ReplacingMergeTree
                                               PRIMARY KEY (recorder_id, start)
                                               ORDER BY (recorder_id, start, end);
                                               """);
        
        // Groups events per recorder name, department and day. The earliest and latest event times
        // give the actual start and end, and the calendar row joined on recorder and date gives
        // the planned ones. A planned time is the calendar date at midnight plus the HH:MM hours
        // and minutes, so a day D with working_start '08:45' gives D 08:45. It is NULL when the
        // day is not working or the time is missing. any() takes one value of the calendar fields,
        // which repeat on every event row of the group.
        await connection.ExecuteStatementAsync("""
                                               CREATE OR REPLACE VIEW HoursOfWorkView AS
                                               SELECT
                                                   tr.Name,
                                                   tr.Department,
                                                   toDate(ae.EventTime) AS `Date`,
                                                   min(ae.EventTime) AS StartWorkTime,
                                                   max(ae.EventTime) AS EndWorkTime,
                                                   any(if(rc.is_working = true AND rc.working_start IS NOT NULL,
                                                       toDateTime(rc.date) + toIntervalHour(toUInt8(substring(rc.working_start, 1, 2)))
                                                           + toIntervalMinute(toUInt8(substring(rc.working_start, 4, 2))),
                                                       NULL)) AS StartWorkTimePlan,
                                                   any(if(rc.is_working = true AND rc.working_end IS NOT NULL,
                                                       toDateTime(rc.date) + toIntervalHour(toUInt8(substring(rc.working_end, 1, 2)))
                                                           + toIntervalMinute(toUInt8(substring(rc.working_end, 4, 2))),
                                                       NULL)) AS EndWorkTimePlan
                                               FROM ActivityEvents AS ae
                                               JOIN TaskRecorders AS tr ON tr.Id = ae.TaskRecorderId
                                               LEFT JOIN recorder_calendar AS rc ON rc.recorder_id = ae.TaskRecorderId AND rc.date = toDate(ae.EventTime)
                                               GROUP BY tr.Name, tr.Department, toDate(ae.EventTime);
                                               """);

        // t_split_hours builds range(hour difference between the starts of the event's hour and of
        // its next event's hour, plus one), and ARRAY JOIN emits one row per hour, clipped to the
        // gap by greatest and least. An event at 10:50 with the next at 12:10 gives [0,1,2]. That
        // yields chunks of 600 s, 3600 s and 600 s (4800 s total) with час 10, 11 and 12. Activity
        // is judged on the whole 4800 s gap, so all three chunks are inactive. Other columns,
        // including click counts, repeat on every chunk.
        await connection.ExecuteStatementAsync(@"CREATE OR REPLACE VIEW bi_view AS
   WITH
      -- Выбираем наиболее приоритетное отсутствие для каждого события, на случай если одно событие попадает
      -- в несколько отсутствий: сначала идёт отпуск, потом ""непродуктивные"" отсутствия, потом все остальные
      t_best_absences AS (
          SELECT
              ae.Id AS event_id,
              argMin(ra.absence_type,  multiIf(ra.absence_type = 'Vacation', 1, ra.is_productive = false, 2, 3)) AS absence_type,
              argMin(ra.absence_name,  multiIf(ra.absence_type = 'Vacation', 1, ra.is_productive = false, 2, 3)) AS absence_name,
              argMin(ra.is_productive, multiIf(ra.absence_type = 'Vacation', 1, ra.is_productive = false, 2, 3)) AS is_productive
          FROM ActivityEvents AS ae
          LEFT JOIN recorder_absences AS ra
              ON  ra.recorder_id = ae.TaskRecorderId
              AND ae.EventTime >= ra.start
              AND ae.EventTime <  ra.end
          GROUP BY ae.Id
      ),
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
              hw.StartWorkTimePlan AS `начало_работы_плановое`,
              hw.EndWorkTimePlan AS `окончание_работы_плановое`,
              ae.EventTime AS `время_события`,
              toFloat64(toUnixTimestamp(hw.EndWorkTime) - toUnixTimestamp(hw.StartWorkTime)) / 3600 AS `длительность_рабочего_дня`,
              if(hw.StartWorkTimePlan IS NOT NULL AND hw.EndWorkTimePlan IS NOT NULL,
                  toFloat64(toUnixTimestamp(hw.EndWorkTimePlan) - toUnixTimestamp(hw.StartWorkTimePlan)) / 3600,
                  NULL) AS `длительность_рабочего_дня_плановая`,

              ifNull(
                any(CAST(ae.EventTime, 'Nullable(DateTime)')) OVER (
                    PARTITION BY tr.Name, hw.Date
                    ORDER BY ae.EventTime ASC
                    ROWS BETWEEN 1 FOLLOWING AND 1 FOLLOWING
                ),
                ae.EventTime + INTERVAL 60 SECOND
              ) AS `время_следующего_события`,
              ae.CpuUsage AS CPU,
              ae.MemoryUsage AS `Память`,
              ae.VersionApp AS `Версия`,

              -- Календарь: рабочий день
              if(rc.has_row, rc.is_working, true) AS `рабочий_день`,

              -- Календарь: событие в рабочее время
              if(rc.is_working = true
                  AND rc.working_start IS NOT NULL
                  AND rc.working_end IS NOT NULL
                  AND toHour(ae.EventTime) * 60 + toMinute(ae.EventTime)
                      >= toUInt16(substring(rc.working_start, 1, 2)) * 60 + toUInt16(substring(rc.working_start, 4, 2))
                  AND toHour(ae.EventTime) * 60 + toMinute(ae.EventTime)
                      < toUInt16(substring(rc.working_end, 1, 2)) * 60 + toUInt16(substring(rc.working_end, 4, 2)),
                  1, 0) AS `в_рабочее_время`,

              -- Календарь: событие в обеденный перерыв
              if(rc.break_start IS NOT NULL
                  AND rc.break_end IS NOT NULL
                  AND toHour(ae.EventTime) * 60 + toMinute(ae.EventTime)
                      >= toUInt16(substring(rc.break_start, 1, 2)) * 60 + toUInt16(substring(rc.break_start, 4, 2))
                  AND toHour(ae.EventTime) * 60 + toMinute(ae.EventTime)
                      < toUInt16(substring(rc.break_end, 1, 2)) * 60 + toUInt16(substring(rc.break_end, 4, 2)),
                  1, 0) AS `в_обеденный_перерыв`,

              -- Отсутствия
              ifNull(ra.absence_type, '') != '' AS `в_отсутствии`,
              ifNull(ra.absence_type, '') AS `тип_отсутствия`,
              ifNull(ra.absence_name, '') AS `название_отсутствия`,
              ifNull(ra.is_productive, false) AS `продуктивное_отсутствие`

          FROM ActivityEvents AS ae
          INNER JOIN TaskRecorders AS tr ON tr.Id = ae.TaskRecorderId
          LEFT JOIN EventWorkingProgram AS ewp ON ae.Id = ewp.EventId
          LEFT JOIN WorkingPrograms AS wp ON wp.Id = ewp.WorkingProgramId
          LEFT JOIN HoursOfWorkView AS hw ON tr.Name = hw.Name AND toDate(ae.EventTime) = hw.Date
          LEFT JOIN (SELECT *, true AS has_row FROM recorder_calendar FINAL) AS rc ON rc.recorder_id = ae.TaskRecorderId AND rc.date = toDate(ae.EventTime)
          LEFT JOIN t_best_absences AS ra ON ra.event_id = ae.Id
      ),
      t_split_hours AS (
        SELECT
            *,
            range(toUInt32(dateDiff('hour', toStartOfHour(`время_события`), toStartOfHour(`время_следующего_события`))) + 1) AS arr_hours
        FROM t_events_with_next
      )
   SELECT
      activity_id,
       `имя_пользователя`,
       `Код пользователя`,
       `отдел`,
       `процесс`,
       `активное_окно`,
       if((`программа` IS NULL) OR (`программа` = ''), splitByRegexp('[/:]', `процесс`)[1], `программа`) AS `программа`,
       `количество_кликов`,
       `кликов`,
       `нажатий_на_клавиши`,
       `пробег_мыши`,
       `рабочая_программа`,
       `дата`,
       `начало_работы`,
       `окончание_работы`,
       `начало_работы_плановое`,
       `окончание_работы_плановое`,
       `время_события`,
       `длительность_рабочего_дня`,
       `длительность_рабочего_дня_плановая`,
       `время_следующего_события`,
       dateDiff('second', `время_события`, `время_следующего_события`) <= 300 AS `пользователь_активен`,
       greatest(`время_события`, toStartOfHour(`время_события`) + INTERVAL hr HOUR) AS chunk_start,
        least(`время_следующего_события`, toStartOfHour(`время_события`) + INTERVAL (hr + 1) HOUR) AS chunk_end,
        dateDiff('second', chunk_start, chunk_end) AS `длительность_секунд`,
        toFloat64(`длительность_секунд`) / 3600 AS `длительность_в_часах`,
       toHour(toStartOfHour(`время_события`) + INTERVAL hr HOUR) AS `час`,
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
       1 AS _,
       CPU,
       `Память`,
       `Версия`,
       -- Календарные поля
       `рабочий_день`,
       `в_рабочее_время`,
       `в_обеденный_перерыв`,
       -- Поля отсутствий
       `в_отсутствии`,
       `тип_отсутствия`,
       `название_отсутствия`,
       `продуктивное_отсутствие`
   FROM t_split_hours
ARRAY JOIN arr_hours AS hr;");

        Logger.LogInformation("bi_view updated with calendar and absences support.");
        }
}
