/*
 * Converts schedule times and dates between TimeOnly, DateTime, ISO strings and the text used for
 * import and export. Times are stored in UTC and shifted by a minute offset to and from local
 * time. Absence periods are normalized, and day names are mapped through
 * TaskRecorderScheduleConstants in both directions.
 */
using WelveLia.Common;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Helpers;

public static class ScheduleTimeHelper
{
    public static string? FormatUtcTime(TimeOnly? time)
    {
        if (!time.HasValue)
        {
            return null;
        }

        // The time is placed on a fixed UTC day, so the round-trip "o" format ends in Z. Seconds
        // are dropped.
        var utcDateTime = new DateTime(2000, 1, 1, time.Value.Hour, time.Value.Minute, 0, DateTimeKind.Utc);
        return utcDateTime.ToString("o");
    }

    public static string FormatTimeForExport(string? isoTime, int utcOffsetMinutes = 0)
    {
        // Null or unparseable input yields an empty string instead of throwing.
        if (isoTime is null || !DateTimeOffset.TryParse(isoTime, out var parsed))
        {
            return "";
        }

        // Converts to UTC first and then applies the offset. For example, 21:30Z with offset 180
        // exports as "00:30".
        var localTime = parsed.UtcDateTime.AddMinutes(utcOffsetMinutes);
        return localTime.ToString("HH:mm");
    }

    public static TimeOnly? ToUtcTimeOnly(DateTime? dt)
    {
        return dt.HasValue ? TimeOnly.FromDateTime(dt.Value.ToUniversalTime()) : null;
    }

    public static TimeOnly ShiftToUtc(TimeOnly localTime, int utcOffsetMinutes)
    {
        var totalMinutes = (int)localTime.ToTimeSpan().TotalMinutes;
        // Wraps around midnight. For example, local 02:00 is 120 minutes; with offset 180, 120 −
        // 180 = −60, and C#'s % keeps the sign, so adding 1440 gives 1380, which is 23:00.
        var utcMinutes = (totalMinutes - utcOffsetMinutes) % 1440;
        if (utcMinutes < 0)
        {
            utcMinutes += 1440;
        }

        return TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(utcMinutes));
    }

    public static (TimeOnly Start, TimeOnly End)[] ParseTimePairs(string[] values)
    {
        var list = new List<(TimeOnly, TimeOnly)>();
        foreach (var v in values)
        {
            // Only the first dash splits start from end, so "09:00-18:00" gives (09:00, 18:00).
            // Entries without a dash, or with a side that fails to parse, are skipped silently.
            var dash = v.IndexOf('-');
            if (dash < 0)
            {
                continue;
            }

            var s = v[..dash].Trim();
            var e = v[(dash + 1)..].Trim();
            if (TimeOnly.TryParse(s, out var start) && TimeOnly.TryParse(e, out var end))
            {
                list.Add((start, end));
            }
        }

        return list.ToArray();
    }

    public static DayOfWeek? ParseDayOfWeek(string value)
    {
        // The abbreviation table is checked first. Otherwise an enum name is matched
        // case-insensitively; Enum.TryParse also accepts numeric strings.
        if (TaskRecorderScheduleConstants.RU_DAY_ABBR.TryGetValue(value, out var day))
        {
            return day;
        }

        return Enum.TryParse<DayOfWeek>(value, true, out var parsed) ? parsed : (DayOfWeek?)null;
    }

    /// <summary>
    /// The results are yielded lazily. Comma-separated entries of the form dd.MM.yyyy-dd.MM.yyyy
    /// become midnight-UTC pairs, and malformed entries are dropped.
    /// </summary>
    public static IEnumerable<(DateTime Start, DateTime End)> ParseVacationPeriods(string value)
    {
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var dates = part.Split('-', 2, StringSplitOptions.TrimEntries);
            if (dates.Length == 2 &&
                DateOnly.TryParseExact(dates[0], "dd.MM.yyyy", out var s) &&
                DateOnly.TryParseExact(dates[1], "dd.MM.yyyy", out var e))
            {
                yield return (s.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), e.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
            }
        }
    }

    public static string FormatWeekends(DayOfWeek[]? days)
    {
        return days is { Length: > 0 }
            ? string.Join(", ", days.Select(d => TaskRecorderScheduleConstants.DAY_TO_RU_ABBR[d]))
            : "";
    }

    public static string FormatAbsences(List<AbsencePeriodDto>? absences, bool subtractEndDay)
    {
        // subtractEndDay shows the last included day for ends stored as the start of the following
        // day, which is the form NormalizeAbsenceDates produces for BrigadeList.
        return absences is { Count: > 0 }
            ? string.Join(", ", absences.Select(a =>
                $"{a.Start:dd.MM.yyyy}-{(subtractEndDay ? a.End.AddDays(-1) : a.End):dd.MM.yyyy}"))
            : "";
    }

    /// <summary>
    /// SpecifyKind only relabels the kind and does not convert the clock value. Any type other than
    /// BrigadeList is returned unchanged.
    /// </summary>
    public static (DateTime NormalizedStart, DateTime NormalizedEnd) NormalizeAbsenceDates(DateTime start, DateTime end, AbsenceType type)
    {
        return type switch
        {
            // Полный день для BrigadeList: Start -> на начало дня (00:00 UTC), End -> на начало следующего дня
            AbsenceType.BrigadeList => (
                DateTime.SpecifyKind(start.Date, DateTimeKind.Utc),
                DateTime.SpecifyKind(end.Date.AddDays(1), DateTimeKind.Utc)
            ),
            _ => (start, end)
        };
    }
}
