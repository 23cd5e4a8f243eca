/*
 * Assembles recorded user-task logs from two stores: the task record and its metadata come from an
 * Entity Framework context, and the UserEvents rows come from ClickHouse through Dapper. Each
 * public method creates and disposes its own ClickHouse connection. Single-log queries filter by
 * UserTaskRecordId, sometimes with an inclusive EventTime window passed as a microsecond string
 * read as UTC. The multi-log queries first load time ranges, and for the filtered query also event
 * keys, into temporary tables on an explicitly opened connection. They then join UserEvents
 * against those tables on that same connection and drop the tables in a finally block.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Dapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;
using GrayLog = WelveLia.Domain.TaskMining.Entities.GrayLog;

namespace WelveLia.Infrastructure.Clickhouse.Repositories.Impl;

public class GrayLogRepository : IGrayLogRepository
{
    /// <summary>
    /// Creates a new ClickHouse connection for every call; no connection is kept between methods.
    /// </summary>
    private readonly ClickhouseConnectionFactory _clickhouseConnectionFactory;
    /// <summary>
    /// Relational context used only by GetLogById to find the task record and its metadata.
    /// </summary>
    private readonly PSDatabaseContext _db;

    public GrayLogRepository(
        ClickhouseConnectionFactory clickhouseConnectionFactory,
        PSDatabaseContext db)
    {
        _clickhouseConnectionFactory = clickhouseConnectionFactory;
        _db = db;
    }

    /// <summary>
    /// Returns null without touching ClickHouse when no record has this id; otherwise events come
    /// back sorted by EventTime.
    /// </summary>
    public async Task<GrayLog?> GetLogById(int id, CancellationToken ct = default)
    {
        var log = await _db.UserTaskRecords
            .Include(x => x.RecordMetadata)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        if (log is null)
            return null;
        // The connection is not opened here; Dapper opens a closed connection for the query and
        // closes it afterwards.
        await using var connection = _clickhouseConnectionFactory.CreateConnection();
        const string sql = """
                           SELECT
                              EventType,
                              EventTime,
                              ProcessName,
                              WindowTitle,
                              ControlType,
                              ControlContent,
                              X,
                              Y,
                              MetadataId,
                              UserTaskRecordId
                           FROM UserEvents 
                           WHERE UserTaskRecordId = @LogId;
                           """;

        // The SQL has no ORDER BY, so sorting happens in memory; OrderBy is stable, so events with
        // equal times keep the order ClickHouse returned.
        var events = connection.Query<GrayUserEvent>(sql, new { LogId = id })
            .OrderBy(x => x.EventTime)
            .ToList();

        return new GrayLog
        {
            SourceLogId = log.Id,
            StartTime = log.StartTime,
            EndTime = log.EndTime,
            RecordMetadata = log.RecordMetadata.ToList(),
            UserEvents = events
        };
    }

    /// <summary>
    /// Both window bounds are inclusive, and the result has no ORDER BY, so rows arrive in whatever
    /// order ClickHouse returns them.
    /// </summary>
    public async Task<List<GrayUserEvent>> GetPartialOfLog(int logId, DateTime startEventTime, DateTime endEventTime)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();
        const string sql = """
                           SELECT
                             EventType,
                             EventTime,
                             ProcessName,
                             WindowTitle,
                             ControlType,
                             ControlContent
                           FROM UserEvents
                           WHERE UserTaskRecordId = @LogId
                           AND EventTime >= toDateTime64(@StartEventStr, 6, 'UTC')
                           AND EventTime <= toDateTime64(@EndEventStr, 6, 'UTC');
                           """;

        // The "ffffff" specifier truncates to six fractional digits, so 14:30:05.1234567 becomes
        // 14:30:05.123456. The SQL reads the string as UTC whatever the DateTime's Kind is, so
        // local times are not converted.
        var startEventStr = startEventTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
        var endEventStr = endEventTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff");

        var events = connection.Query<GrayUserEvent>(
                sql,
                new
                {
                    LogId = logId,
                    StartEventStr = startEventStr,
                    EndEventStr = endEventStr
                })
            .ToList();

        return events;
    }

    public async Task<int> GetEventsCountInLog(int logId)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();

        var countSql = """
                       SELECT COUNT()
                       FROM UserEvents
                       WHERE UserTaskRecordId = @LogId;
                       """;
        // COUNT without GROUP BY always returns one row, so a log with no events yields 0 rather
        // than an empty result.
        var eventCount = connection.QuerySingle<int>(countSql, new { LogId = logId });

        return eventCount;
    }

    /// <summary>
    /// Because of GROUP BY, ids with no events are absent from the dictionary instead of mapping to
    /// 0, so callers must treat a missing key as zero.
    /// </summary>
    public async Task<Dictionary<int, int>> GetEventsCountsInLogBatch(IEnumerable<int> logIds)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();

        const string sql = """
                           SELECT
                           UserTaskRecordId,
                           COUNT()
                           FROM UserEvents
                           WHERE UserTaskRecordId IN (@LogIds)
                           GROUP BY UserTaskRecordId;
                           """;

        // Ids are sent as one array parameter for the IN list; duplicate ids still give one row
        // each because of the grouping.
        var result = connection.Query<(int LogId, int Count)>(
            sql,
            new { LogIds = logIds.ToArray() }
        );

        return result.ToDictionary(x => x.LogId, x => x.Count);
    }

    public async Task<long> GetTotalEventsCountSince(DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();

        const string sql = """
                           SELECT COUNT()
                           FROM UserEvents
                           WHERE EventTime >= toDateTime64(@SinceStr, 6, 'UTC');
                           """;

        // Same truncating microsecond format as GetPartialOfLog, interpreted as UTC by the query.
        var sinceStr = sinceUtc.ToString("yyyy-MM-dd HH:mm:ss.ffffff");

        var count = await connection.QuerySingleAsync<long>(
            new CommandDefinition(
                sql,
                new { SinceStr = sinceStr },
                cancellationToken: ct
            )
        );

        return count;
    }

    /// <summary>
    /// (EventType, ControlContent, ProcessName) -> Frequency
    /// </summary>
    public async Task<Dictionary<(EventType, string, string), int>> GetEventFrequencies(IEnumerable<(int, DateTime, DateTime)> logTimeRanges, CancellationToken ct = default)
    {
        // Materialized once so the emptiness check and the bulk copy enumerate the same items; an
        // empty input returns before any connection is made.
        var ranges = logTimeRanges.ToList();
        if (!ranges.Any())
            return new Dictionary<(EventType, string, string), int>();

        await using var connection = _clickhouseConnectionFactory.CreateConnection();
        try
        {
            // Opened explicitly so the temporary-table creation, the bulk copy and the join all
            // run on one open connection rather than on separate Dapper-managed opens.
            await connection.OpenAsync(ct);

            // Создаем временную таблицу с диапазонами для JOIN
            await CreateTempRangesTableWithBulkCopy(connection, ranges, ct);

            // An event matches once for each range it falls in, so if two ranges of log 5 both
            // cover the same click, that click adds 2 to its frequency. Events with an empty
            // ControlContent or ProcessName are not counted.
            const string sql = """
                SELECT
                    e.EventType,
                    e.ControlContent,
                    e.ProcessName,
                    count() as Frequency
                FROM UserEvents e
                INNER JOIN temp_ranges r ON 
                    e.UserTaskRecordId = r.LogId 
                    AND e.EventTime >= r.StartTime 
                    AND e.EventTime <= r.EndTime
                WHERE notEmpty(e.ControlContent)
                    AND notEmpty(e.ProcessName)
                GROUP BY EventType, ControlContent, ProcessName
                """;

            var cmd = new CommandDefinition(sql, cancellationToken: ct);
            var result = await connection.QueryAsync<(EventType, string, string, int)>(cmd);

            // GROUP BY makes every key triple unique, so ToDictionary cannot meet a duplicate key.
            return result.ToDictionary(x => (x.Item1, x.Item2, x.Item3), x => x.Item4);
        }
        finally
        {
            // Runs on success, failure and cancellation; only temp_ranges exists in this method,
            // so only it is dropped.
            await DropTempRangesTable(connection);
        }
    }

    public async Task<List<GrayUserEvent>> GetFilteredEventsByKeys(
        IEnumerable<(int, DateTime, DateTime)> logTimeRanges,
        IEnumerable<(EventType, string, string)> eventKeys,
        CancellationToken ct = default)
    {
        var ranges = logTimeRanges.ToList();
        var keys = eventKeys.ToList();

        // Either list being empty means no row could pass both joins, so an empty list is returned
        // without querying.
        if (ranges.Count == 0 || keys.Count == 0)
            return new List<GrayUserEvent>();

        await using var connection = _clickhouseConnectionFactory.CreateConnection();
        try
        {
            await connection.OpenAsync(ct);

            // Создаем временные таблицы
            await CreateTempRangesTableWithBulkCopy(connection, ranges, ct);
            await CreateTempEventKeysTable(connection, keys, ct);

            // Duplicate rows in either temporary table multiply the output: an event inside two
            // overlapping ranges, or matching a key inserted twice, appears once per match. The
            // result is ordered by EventTime on the server.
            const string sql = """
                               SELECT
                                   e.EventType as EventType,
                                   e.EventTime as EventTime,
                                   e.ProcessName as ProcessName,
                                   e.WindowTitle as WindowTitle,
                                   e.ControlType as ControlType,
                                   e.ControlContent as ControlContent,
                                   e.UserTaskRecordId as UserTaskRecordId
                               FROM UserEvents e
                               INNER JOIN temp_ranges r ON 
                                   e.UserTaskRecordId = r.LogId 
                                   AND e.EventTime >= r.StartTime 
                                   AND e.EventTime <= r.EndTime
                               INNER JOIN temp_event_keys k ON
                                   e.EventType = k.EventType
                                   AND e.ControlContent = k.ControlContent
                                   AND e.ProcessName = k.ProcessName
                               WHERE notEmpty(e.ControlContent)
                                   AND notEmpty(e.ProcessName)
                               ORDER BY EventTime
                               """;

            var cmd = new CommandDefinition(sql, cancellationToken: ct);
            var result = await connection.QueryAsync<GrayUserEvent>(cmd);

            return result.ToList();
        }
        finally
        {
            // Drops both tables, including temp_event_keys, which may be empty if every key was
            // filtered out.
            await DropTempTables(connection);
        }
    }
    
    private async Task CreateTempRangesTableWithBulkCopy(
        ClickHouseConnection connection,
        List<(int LogId, DateTime StartTime, DateTime EndTime)> ranges,
        CancellationToken ct)
    {
        // IF NOT EXISTS keeps any table left in the session together with its rows, so the drop in
        // the callers' finally is what keeps old ranges out of later joins. StartTime and EndTime
        // are DateTime64(6) columns, which hold microseconds.
        await connection.ExecuteAsync("""
            CREATE TEMPORARY TABLE IF NOT EXISTS temp_ranges (
                LogId Int32,
                StartTime DateTime64(6),
                EndTime DateTime64(6)
            ) ENGINE = Memory
            """);

        // Rows are sent in batches of up to 10000, so 25000 ranges go as three batches: 10000,
        // 10000 and 5000.
        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = "temp_ranges",
            ColumnNames = new[] { "LogId", "StartTime", "EndTime" },
            BatchSize = 10000
        };

        await bulkCopy.InitAsync();
        // Values are given positionally, so their order must match ColumnNames.
        var rows = ranges.Select(r => new object[] { r.LogId, r.StartTime, r.EndTime });
        await bulkCopy.WriteToServerAsync(rows, ct);
    }
    
    
    /// <summary>
    /// Unlike the ranges, keys are inserted one INSERT statement per key. EventType is stored as
    /// the enum member's name string.
    /// </summary>
    private async Task CreateTempEventKeysTable(
        ClickHouseConnection connection,
        List<(EventType EventType, string ControlContent, string ProcessName)> keys,
        CancellationToken ct)
    {
        await connection.ExecuteAsync("""
            CREATE TEMPORARY TABLE IF NOT EXISTS temp_event_keys (
                EventType String,
                ControlContent String,
                ProcessName String
            ) ENGINE = Memory
            """);

        // Keys whose ControlContent or ProcessName is null or whitespace are dropped here,
        // including whitespace-only strings that notEmpty in the join would still accept.
        var validKeys = keys
            .Where(k => !string.IsNullOrWhiteSpace(k.ControlContent) && !string.IsNullOrWhiteSpace(k.ProcessName))
            .ToList();

        // With no valid keys the table still exists but stays empty, so the caller's join returns
        // no rows.
        if (validKeys.Count == 0)
            return;

        foreach (var key in validKeys)
        {
            var parameters = new DynamicParameters();
            parameters.Add("EventType", key.EventType.ToString());
            parameters.Add("ControlContent", key.ControlContent);
            parameters.Add("ProcessName", key.ProcessName);

            // Checked before each insert because the ExecuteAsync call below is not given the
            // token.
            ct.ThrowIfCancellationRequested();
            await connection.ExecuteAsync("INSERT INTO temp_event_keys (EventType, ControlContent, ProcessName) VALUES (@EventType, @ControlContent, @ProcessName)", parameters);
        }
    }
    /// <summary>
    /// Any error from the drop is swallowed, so a cleanup failure does not replace the result or
    /// exception of the query that ran before it.
    /// </summary>
    private static async Task DropTempRangesTable(ClickHouseConnection connection)
    {
        try
        {
            await connection.ExecuteAsync("DROP TABLE IF EXISTS temp_ranges");
        }
        catch
        {
            // ignored
        }
    }
    /// <summary>
    /// Both drops share one try, so if dropping temp_ranges throws, the drop of temp_event_keys is
    /// skipped.
    /// </summary>
    private static async Task DropTempTables(ClickHouseConnection connection)
    {
        try
        {
            await connection.ExecuteAsync("DROP TABLE IF EXISTS temp_ranges");
            await connection.ExecuteAsync("DROP TABLE IF EXISTS temp_event_keys");
        }
        catch
        {
            // ignored
        }
    }
}
