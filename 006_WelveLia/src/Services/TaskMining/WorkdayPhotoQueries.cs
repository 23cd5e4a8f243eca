/*
 * Builds the SQL text for reading per-day and per-program work-time figures from bi_view, either
 * for one recorder or for a set of recorders. Each method returns a fixed string. Callers supply
 * @RecorderId or @RecorderIds, plus @From and @To where the query uses them. The shared column
 * lists keep the day and program metrics identical between the single and summary variants.
 */
namespace WelveLia.Services.TaskMining;

/// <summary>SQL builders for the 'Фотография рабочего дня' read path over bi_view.</summary>
public static class WorkdayPhotoQueries
{
    /// <summary>
    /// Start and end take the earliest and latest value in each group, and the hour columns are
    /// summed over the group's rows. The two day-length columns use any, which takes one row's
    /// value instead of adding the values up.
    /// </summary>
    private const string DayMetricColumns =
        "       min(`начало_работы`)                       AS StartTime,\r\n" +
        "       max(`окончание_работы`)                    AS EndTime,\r\n" +
        "       any(`длительность_рабочего_дня`)           AS DayHours,\r\n" +
        "       any(`длительность_рабочего_дня_плановая`)  AS PlanHours,\r\n" +
        "       sum(`время_продуктивной_работы`)           AS ProductiveHours,\r\n" +
        "       sum(`время_непродуктивной_работы`)         AS UnproductiveHours,\r\n" +
        "       sum(`время_простоя`)                       AS IdleHours";

    /// <summary>
    /// TotalHours adds the two columns on each row before summing, and the app queries sort by it.
    /// </summary>
    private const string AppMetricColumns =
        "       sum(`время_продуктивной_работы`)        AS ProductiveHours,\r\n" +
        "       sum(`время_непродуктивной_работы`)      AS UnproductiveHours,\r\n" +
        "       sum(`время_продуктивной_работы` + `время_непродуктивной_работы`) AS TotalHours";

    public static string BuildDaysQuery() =>
        "SELECT `дата`                                     AS Date,\r\n" +
        DayMetricColumns + "\r\n" +
        "FROM bi_view\r\n" +
        "WHERE `Код пользователя` = @RecorderId\r\n" +
        "  AND `дата` >= toDate(@From)\r\n" +
        "  AND `дата` <= toDate(@To)\r\n" +
        "GROUP BY `дата`\r\n" +
        "ORDER BY `дата`";

    /// <summary>
    /// Groups by date and recorder, giving one row per employee per date. Rows are ordered by date
    /// only, so rows sharing a date come in no set recorder order.
    /// </summary>
    public static string BuildSummaryDaysQuery() =>
        "SELECT `дата`                                     AS Date,\r\n" +
        "       `Код пользователя`                         AS RecorderId,\r\n" +
        DayMetricColumns + "\r\n" +
        "FROM bi_view\r\n" +
        "WHERE `Код пользователя` IN @RecorderIds\r\n" +
        "  AND `дата` >= toDate(@From)\r\n" +
        "  AND `дата` <= toDate(@To)\r\n" +
        "GROUP BY `дата`, `Код пользователя`\r\n" +
        "ORDER BY `дата`";

    /// <summary>
    /// minOrNull and maxOrNull return null bounds when the recorder has no rows. No date or status
    /// filter applies, so the range covers all of the recorder's rows.
    /// </summary>
    public static string BuildRangeQuery() =>
        "SELECT minOrNull(`дата`) AS MinDate,\r\n" +
        "       maxOrNull(`дата`) AS MaxDate\r\n" +
        "FROM bi_view\r\n" +
        "WHERE `Код пользователя` = @RecorderId";

    public static string BuildSummaryRangeQuery() =>
        "SELECT minOrNull(`дата`) AS MinDate,\r\n" +
        "       maxOrNull(`дата`) AS MaxDate\r\n" +
        "FROM bi_view\r\n" +
        "WHERE `Код пользователя` IN @RecorderIds";

    /// <summary>
    /// Only rows with the two listed statuses count, and at most 50 programs are returned, those
    /// with the largest combined time.
    /// </summary>
    public static string BuildAppsQuery() =>
        "SELECT `программа`                             AS App,\r\n" +
        AppMetricColumns + "\r\n" +
        "FROM bi_view\r\n" +
        "WHERE `Код пользователя` = @RecorderId\r\n" +
        "  AND `дата` >= toDate(@From)\r\n" +
        "  AND `дата` <= toDate(@To)\r\n" +
        "  AND `статус` IN ('продуктивное время', 'непродуктивное время')\r\n" +
        "GROUP BY `программа`\r\n" +
        "ORDER BY TotalHours DESC\r\n" +
        "LIMIT 50";

    /// <summary>
    /// Works like BuildAppsQuery, but totals each program across all listed recorders before
    /// ranking.
    /// </summary>
    public static string BuildSummaryAppsQuery() =>
        "SELECT `программа`                             AS App,\r\n" +
        AppMetricColumns + "\r\n" +
        "FROM bi_view\r\n" +
        "WHERE `Код пользователя` IN @RecorderIds\r\n" +
        "  AND `дата` >= toDate(@From)\r\n" +
        "  AND `дата` <= toDate(@To)\r\n" +
        "  AND `статус` IN ('продуктивное время', 'непродуктивное время')\r\n" +
        "GROUP BY `программа`\r\n" +
        "ORDER BY TotalHours DESC\r\n" +
        "LIMIT 50";
}
