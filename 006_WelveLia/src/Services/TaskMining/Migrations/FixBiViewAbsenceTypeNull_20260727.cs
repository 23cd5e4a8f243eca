/*
 * Replaces the ClickHouse view bi_view with a query that turns each activity event into one row
 * per clock hour it spans, with user, working-hours, calendar and absence columns added. The
 * migration runner creates this class through dependency injection and runs it at Order position
 * 5. Migrate issues a single CREATE OR REPLACE VIEW statement. Inside that statement,
 * t_best_absences picks one absence per event, t_events_with_next adds the next event's time and
 * the joined attributes, and t_split_hours builds the hour offsets that the final ARRAY JOIN
 * expands. When no program name is joined, the first segment of the process name before '/' or ':'
 * stands in as the program, so 'chrome:123' gives 'chrome'.
 */
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

/// <summary>
/// <para>
/// Переопределяет view <c>bi_view</c>, чтобы колонки <c>тип_отсутствия</c> и
/// <c>название_отсутствия</c> не возвращали <c>NULL</c> для событий без отсутствия.
/// </para>
///
/// <para>Решение</para>
/// <para>
/// Для событий без отсутствия теперь возвращаем <c>''</c>/<c>''</c>/<c>false</c> вместо
/// <c>NULL</c>-а.
/// </para>
/// </summary>
public class FixBiViewAbsenceTypeNull_20260727(
    ClickhouseConnectionFactory connectionFactory,
    IOptions<DatabaseSettings> databaseSettings,
    ILogger<ManualMigration> logger) : ManualMigration(connectionFactory, databaseSettings, logger)
{
    /// <summary>
    /// Returned for the base class. The runner's log messages use the type name instead.
    /// </summary>
    public override string Name => "20260727_FixBiViewAbsenceTypeNull";

    /// <summary>
    /// The runner sorts by this value in ascending order, so this migration runs after any with a
    /// smaller Order. If one of those fails in the same run, the loop breaks before reaching this
    /// one.
    /// </summary>
    public override int Order => 5;

    /// <summary>
    /// The next event time comes from the following row for the same user name and date, ordered by
    /// EventTime. For the day's last event it is EventTime + 60 s instead. Each event covers
    /// [event, next), cut at hour borders. Example: 10:50 to 12:10 gives dateDiff hour 2 and
    /// range(3) = [0,1,2], with chunks 10:50–11:00 (600 s), 11:00–12:00 (3600 s) and 12:00–12:10
    /// (600 s), which sum to 4800 s. Gaps of up to 300 s count as active. Active time is productive
    /// when a working program is linked and non-productive otherwise; inactive chunks count as idle
    /// time.
    /// </summary>
    public override async Task Migrate()
    {
        // The connection is disposed asynchronously when Migrate exits, including when the
        // statement throws. That exception reaches the runner, which records the failure and stops
        // later migrations.
        await using var connection = ConnectionFactory.CreateConnection();

        // CREATE OR REPLACE lets a rerun overwrite the view instead of failing. An event that
        // falls inside several absences (start inclusive, end exclusive) keeps the one with the
        // lowest rank: Vacation 1, non-productive 2, others 3. So a non-productive absence and a
        // vacation on the same event yield the vacation's type, name and flag. ifNull maps missing
        // values to '', '' and false, so в_отсутствии is true only for a non-empty type. Calendar
        // HH:MM strings become minutes, so '09:00' is 540 and an event at 10:15 is 615. Days with
        // no calendar row count as working.
        await connection.ExecuteStatementAsync(
            """
               CREATE OR REPLACE VIEW bi_view AS
                   WITH
                      -- Выбираем наиболее приоритетное отсутствие для каждого события, на случай если одно событие попадает
                      -- в несколько отсутствий: сначала идёт отпуск, потом "непродуктивные" отсутствия, потом все остальные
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
                          LEFT JOIN HoursOfWorkView AS hw ON tr.Name = hw.Name AND tr.Department = hw.Department AND toDate(ae.EventTime) = hw.Date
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
                ARRAY JOIN arr_hours AS hr;
            """);

        // This line is reached only when the statement returns without throwing. The runner then
        // stores the success status through ChangeMigrationStatus.
        Logger.LogInformation(
            "bi_view updated: `тип_отсутствия`/`название_отсутствия` no longer return NULL.");
    }
}
