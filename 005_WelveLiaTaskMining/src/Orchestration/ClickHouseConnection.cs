/*
 * Splits a ClickHouse connection string into host, port, credentials and database, filling in
 * defaults. Also builds the SQL that reads click and typing events over a UTC date range. Rows are
 * sorted by task record and then by time, so each record's events arrive together and in order.
 */
using ClickHouse.Client.ADO;

namespace WelveLia.TaskMining.Orchestration;

public record ClickHouseConnectionParts(string Host, int Port, string Username, string Password, string Database);

public static class ClickHouseScope
{
    public static ClickHouseConnectionParts ParseConnection(string connectionString)
    {
        var builder = new ClickHouseConnectionStringBuilder(connectionString);
        // A parsed port of 0 counts as unset and becomes 8123. A missing host becomes localhost, a
        // missing user or database becomes default, and a missing password becomes empty.
        return new ClickHouseConnectionParts(
            Host: builder.Host ?? "localhost",
            Port: builder.Port != 0 ? builder.Port : 8123,
            Username: builder.Username ?? "default",
            Password: builder.Password ?? "",
            Database: builder.Database ?? "default");
    }

    public static string BuildScopeQuery(DateOnly fromDate, DateOnly toDate)
    {
        var from = fromDate.ToString("yyyy-MM-dd");
        var toExclusive = toDate.ToString("yyyy-MM-dd");
        // Both dates are inclusive, because the upper bound is toDate's midnight plus one day.
        // Passing the same date for both selects exactly that one UTC day.
        return $"""
            SELECT EventType, EventTime, ProcessName, WindowTitle,
                   ControlType, ControlContent, XPath, UserTaskRecordId
            FROM UserEvents
            WHERE EventType IN ('LeftClick','LeftDblClick','RightClick','TypeInto')
              AND UserTaskRecordId != 0
              AND isNotNull(ProcessName) AND notEmpty(ProcessName)
              AND (notEmpty(XPath) OR notEmpty(ControlContent) OR notEmpty(ControlType))
              AND EventTime >= toDateTime64('{from} 00:00:00', 6, 'UTC')
              AND EventTime <  toDateTime64('{toExclusive} 00:00:00', 6, 'UTC') + INTERVAL 1 DAY
            ORDER BY UserTaskRecordId, EventTime
            """;
    }
}
