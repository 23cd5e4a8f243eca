/*
 * Holds ClickHouse SQL that expands a JSON array of occurrence windows and returns the bi_view
 * activity chunks that overlap each window, clipped to it.
 */
namespace WelveLia.Services.TaskMining;

internal static class OptimizationActivityQueries
{
    public const string ForOccurrences = @"WITH windows AS (
    SELECT JSONExtractInt(value, 'Id') AS OccurrenceId,
           JSONExtractInt(value, 'RecorderId') AS RecorderId,
           toDateTime64(JSONExtractString(value, 'Start'), 6, 'UTC') AS StartTs,
           toDateTime64(JSONExtractString(value, 'End'), 6, 'UTC') AS EndTs,
           toDate(JSONExtractString(value, 'Day')) AS Day
    FROM (SELECT arrayJoin(JSONExtractArrayRaw(@Windows)) AS value)
)
SELECT DISTINCT w.OccurrenceId,
       greatest(v.chunk_start, w.StartTs) AS Start,
       least(v.chunk_end, w.EndTs) AS End,
       v.`программа` AS App,
       v.`пользователь_активен` AS IsActive
FROM bi_view v
INNER JOIN windows w ON v.`Код пользователя` = w.RecorderId AND toDate(v.chunk_start, 'UTC') = w.Day
WHERE v.chunk_start < w.EndTs AND v.chunk_end > w.StartTs
ORDER BY OccurrenceId, Start, End
SETTINGS max_result_rows = 200000, result_overflow_mode = 'throw'";
}
