/*
 * Rebuilds the ClickHouse recorder_calendar and recorder_absences tables from relational task
 * recorder data on each run. SyncCalendar loads all non-deleted recorders with their schedules and
 * absences, then truncates both tables. It writes the absences, expanding recurring ones through
 * iCalendar rules, then writes one calendar row per recorder and per day covered by a schedule.
 * Both passes share one connection and one end date, two days after the current UTC date. Rows are
 * inserted one at a time through Dapper.
 */
using ClickHouse.Client.ADO;
using Dapper;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;
using Task = System.Threading.Tasks.Task;

namespace WelveLia.Services.TaskMining;

public class SyncCalendarService(
    PSDatabaseContext db,
    ClickhouseConnectionFactory connectionFactory,
    IDateTimeProvider dateTimeProvider) : ISyncCalendarService
{
    public async Task SyncCalendar()
    {
        var taskRecorders = await db.TaskRecorders
            .Include(t => t.Schedules)
            .Include(t => t.Absences)
            .Where(t => !t.IsDeleted)
            .AsNoTracking()
            .ToListAsync();

        // With no recorders the method returns before truncating, so previously synced data stays
        // in place.
        if (taskRecorders.Count == 0) return;

        await using var connection = connectionFactory.CreateConnection();

        await using var truncateCalendar = connection.CreateCommand();
        truncateCalendar.CommandText = "TRUNCATE TABLE recorder_calendar";
        // Both tables are emptied before any insert, so each run fully replaces their contents
        // rather than merging. Nothing here wraps the steps in a transaction, so a failure midway
        // leaves the tables partly filled.
        await truncateCalendar.ExecuteNonQueryAsync();

        await using var truncateAbsences = connection.CreateCommand();
        truncateAbsences.CommandText = "TRUNCATE TABLE recorder_absences";
        await truncateAbsences.ExecuteNonQueryAsync();

        var allDates = taskRecorders
            .SelectMany(t => t.Schedules)
            .Select(s => s.ValidFrom)
            .ToList();

        // If no recorder has a schedule, the method stops here after truncation, leaving both
        // tables empty, absences included.
        if (allDates.Count == 0) return;

        var startDate = allDates.Min();
        // Example: if the earliest ValidFrom is five days before today, each recorder is checked
        // for eight days inclusive, from that date through today plus two.
        var endDate = DateOnly.FromDateTime(dateTimeProvider.UtcNow.Date).AddDays(2);

        foreach (var recorder in taskRecorders)
        {
            var absences = recorder.Absences;

            foreach (var absence in absences)
            {
                // A recurring flag without a rule falls to the else branch and is stored as a
                // single interval.
                if (absence.IsRecurring && !string.IsNullOrEmpty(absence.RecurrenceRule))
                {
                    var rrule = new RecurrencePattern(absence.RecurrenceRule);
                    var dtStart = new CalDateTime(absence.Start, true);
                    var until = new CalDateTime(endDate);
                    var evt = new CalendarEvent
                    {
                        Start = dtStart,
                        Duration = Duration.FromTimeSpanExact(absence.End - absence.Start),
                        RecurrenceRules = [rrule]
                    };
                    // Occurrences are generated from the absence's own start and cut off before
                    // endDate, so the expansion stays finite even for an open-ended rule. Each
                    // occurrence becomes its own row with the original duration.
                    var occurrences = evt.GetOccurrences(dtStart).TakeWhileBefore(until);
                    foreach (var occurrence in occurrences)
                    {
                        // Occurrences without a duration are skipped, since their end cannot be
                        // computed.
                        if (!occurrence.Period.Duration.HasValue) continue;
                        await connection.ExecuteAsync(
                            """
                            INSERT INTO recorder_absences (recorder_id, absence_type, absence_name, is_productive, start, end)
                            VALUES (@RecorderId, @AbsenceType, @AbsenceName, @IsProductive, @Start, @End);
                            """,
                            new
                            {
                                RecorderId = recorder.Id,
                                AbsenceType = absence.AbsenceType.ToString(),
                                AbsenceName = absence.Name,
                                IsProductive = absence.IsProductive,
                                Start = occurrence.Period.StartTime.AsUtc,
                                End = occurrence.Period.StartTime.Add(occurrence.Period.Duration.Value).AsUtc
                            });
                    }
                }
                else
                {
                    await connection.ExecuteAsync(
                        """
                        INSERT INTO recorder_absences (recorder_id, absence_type, absence_name, is_productive, start, end)
                        VALUES (@RecorderId, @AbsenceType, @AbsenceName, @IsProductive, @Start, @End);
                        """,
                        new
                        {
                            RecorderId = recorder.Id,
                            AbsenceType = absence.AbsenceType.ToString(),
                            AbsenceName = absence.Name,
                            IsProductive = absence.IsProductive,
                            absence.Start,
                            absence.End
                        });
                }
            }
        }

        foreach (var recorder in taskRecorders)
        {
            var date = startDate;
            while (date <= endDate)
            {
                var schedule = recorder.Schedules
                    .FirstOrDefault(s => s.ValidFrom <= date && (!s.ValidTo.HasValue || s.ValidTo.Value >= date));

                if (schedule is not null)
                {
                    // Weekend days are still written, with IsWorking false and all time columns
                    // null.
                    var isWeekend = schedule.Weekends.Contains(date.DayOfWeek);
                    await connection.ExecuteAsync(
                        """
                        INSERT INTO recorder_calendar (recorder_id, date, is_working, working_start, working_end, break_start, break_end)
                        VALUES (@RecorderId, @Date, @IsWorking, @WorkStart, @WorkEnd, @BreakStart, @BreakEnd);
                        """,
                        new RecorderCalendarDay
                        {
                            RecorderId = recorder.Id,
                            Date = date.ToDateTime(TimeOnly.MinValue),
                            IsWorking = !isWeekend,
                            WorkStart = isWeekend ? null : FormatTime(schedule.WorkStart),
                            WorkEnd = isWeekend ? null : FormatTime(schedule.WorkEnd),
                            BreakStart = isWeekend ? null : FormatTime(schedule.BreakStart),
                            BreakEnd = isWeekend ? null : FormatTime(schedule.BreakEnd)
                        });
                }

                date = date.AddDays(1);
            }
        }
    }

    /// <summary>
    /// Times are written as 24-hour strings, so 9:05 becomes 09:05:00; the nullable overload passes
    /// null through.
    /// </summary>
    private static string? FormatTime(TimeOnly? time) =>
        time?.ToString("HH:mm:ss");

    private static string FormatTime(TimeOnly time) =>
        time.ToString("HH:mm:ss");
}

/// <summary>
/// Parameter object for the calendar insert. Its property names match the SQL placeholders, and
/// Date holds the day at midnight.
/// </summary>
public class RecorderCalendarDay
{
    public required int RecorderId { get; set; }
    public required DateTime Date { get; set; }
    public required bool IsWorking { get; set; }
    public string? WorkStart { get; set; }
    public string? WorkEnd { get; set; }
    public string? BreakStart { get; set; }
    public string? BreakEnd { get; set; }
}
