using System.Globalization;

namespace WelveLia.Application.Common;

/// <summary>
/// Reads an event-log time from a text or a typed cell (DateTime, DateTimeOffset, an Excel serial
/// number). Times without an offset are taken as UTC; the result is UTC.
/// </summary>
public static class EventLogTimestampParser
{
    private static readonly CultureInfo[] Cultures = [CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("ru-RU")];

    public static bool IsEmptyCell(object? value) =>
        value is null or DBNull || value is string s && string.IsNullOrWhiteSpace(s);

    public static bool TryParse(object? value, out DateTime timestamp)
    {
        switch (value)
        {
            case DateTime dt:
                timestamp = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                return true;
            case DateTimeOffset dto:
                timestamp = dto.UtcDateTime;
                return true;
            case double serial when serial is > 0 and < 2958466:
                timestamp = DateTime.SpecifyKind(DateTime.FromOADate(serial), DateTimeKind.Utc);
                return true;
            case string text when !string.IsNullOrWhiteSpace(text):
                foreach (var culture in Cultures)
                    if (DateTime.TryParse(text.Trim(), culture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out timestamp))
                        return true;
                break;
        }
        timestamp = default;
        return false;
    }
}
