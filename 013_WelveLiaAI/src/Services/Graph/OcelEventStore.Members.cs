using System.Data.Common;
using System.Runtime.CompilerServices;
using ClickHouse.Client.Copy;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Ocpm;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Graph;

// The IOcelEventStore/IOcpmAggregateReader members the other pieces leave out, over the same tables.
public sealed partial class OcelEventStore
{
    private static readonly SemaphoreSlim EnsureLock = new(1, 1);
    private readonly ILogger<OcelEventStore> _logger = logger;

    private const string EventColumns = "e.business_process_id AS business_process_id, e.event_id AS event_id, e.timestamp AS timestamp, e.activity AS activity, e.source_system AS source_system, e.ingestion_job_id AS ingestion_job_id, e.attribution_tier AS attribution_tier, e.duration_seconds AS duration_seconds, e.seq AS seq, e.metadata AS metadata, e.processed_at AS processed_at, e.end_timestamp AS end_timestamp";
    private const string LinkColumns = "eo.business_process_id AS business_process_id, eo.event_id AS event_id, eo.object_id AS object_id, eo.object_type AS object_type, eo.qualifier AS qualifier, eo.confidence AS confidence, eo.split_pct AS split_pct, eo.tier AS tier, eo.ingestion_job_id AS ingestion_job_id";
    private const string RelationColumns = "business_process_id, source_id, target_id, source_type, target_type, relation_type, valid_from, valid_to, ingestion_job_id";

    private static void AddParameter(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    private static async Task<List<OcelEventObject>> ReadEventObjects(DbCommand command, CancellationToken cancellationToken)
    {
        var results = new List<OcelEventObject>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var hasJob = Enumerable.Range(0, reader.FieldCount).Any(i => reader.GetName(i) == "ingestion_job_id");
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(new OcelEventObject(
                reader.GetGuid(reader.GetOrdinal("business_process_id")),
                reader.GetGuid(reader.GetOrdinal("event_id")),
                reader["object_id"].ToString() ?? string.Empty,
                reader["object_type"].ToString() ?? string.Empty,
                reader["qualifier"].ToString() ?? string.Empty,
                Convert.ToSingle(reader["confidence"]),
                Convert.ToSingle(reader["split_pct"]),
                (AttributionTier)Convert.ToByte(reader["tier"]),
                hasJob && !reader.IsDBNull(reader.GetOrdinal("ingestion_job_id")) ? reader.GetGuid(reader.GetOrdinal("ingestion_job_id")) : null));
        }
        return results;
    }

    /// <summary>Runs one statement with its parameters and reads each row with <paramref name="read"/>.</summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Func<DbDataReader, T> read, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            AddParameter(command, name, value);
        var results = new List<T>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            results.Add(read(reader));
        return results;
    }

    private async Task<List<OcelEventObject>> QueryLinksAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            AddParameter(command, name, value);
        return await ReadEventObjects(command, cancellationToken);
    }

    private async Task ExecuteAsync(CancellationToken cancellationToken, string[] statements, params (string Name, object? Value)[] parameters)
    {
        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        foreach (var sql in statements)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                AddParameter(command, name, value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    private async Task<object?> ScalarAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            AddParameter(command, name, value);
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    public async Task BulkInsertEventObjectsAsync(IReadOnlyList<OcelEventObject> links, CancellationToken cancellationToken = default)
    {
        if (links.Count == 0) return;
        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = $"{connection.Database}.ocel_event_objects",
            BatchSize = 10_000,
            ColumnNames = ["business_process_id", "event_id", "object_id", "object_type", "qualifier", "confidence", "split_pct", "tier", "ingestion_job_id"],
        };
        await bulkCopy.InitAsync();
        await bulkCopy.WriteToServerAsync(links.Select(link => new object[]
        {
            link.BusinessProcessId, link.EventId, link.ObjectId, link.ObjectType, link.Qualifier,
            link.Confidence, link.SplitPct, (byte)link.Tier, (object?)link.IngestionJobId ?? DBNull.Value,
        }), cancellationToken);
        _logger.LogDebug("OCEL: загружено {Count} связей event-object", links.Count);
    }

    public async Task<IReadOnlyList<OcelEventObject>> GetEventObjectsAsync(Guid businessProcessId, Guid eventId, CancellationToken cancellationToken = default) =>
        await QueryLinksAsync($"SELECT {LinkColumns} FROM ocel_event_objects AS eo WHERE eo.business_process_id = {{bp:UUID}} AND eo.event_id = {{event_id:UUID}}",
            cancellationToken, ("bp", businessProcessId), ("event_id", eventId));

    public async Task<IReadOnlyList<OcelEventObject>> GetObjectEventsAsync(Guid businessProcessId, string objectId, string objectType, CancellationToken cancellationToken = default) =>
        await QueryLinksAsync($"SELECT {LinkColumns} FROM ocel_event_objects AS eo WHERE eo.business_process_id = {{bp:UUID}} AND eo.object_id = {{object_id:String}} AND eo.object_type = {{object_type:String}}",
            cancellationToken, ("bp", businessProcessId), ("object_id", objectId), ("object_type", objectType));

    public async Task<IReadOnlyList<OcelCaseStep>> GetCaseTraceAsync(Guid businessProcessId, string caseObjectType, string caseId, CancellationToken cancellationToken = default) =>
        (await GetObjectHistoryAsync(businessProcessId, caseObjectType, caseId, cancellationToken))
            .Select(ocelEvent => new OcelCaseStep(ocelEvent.Activity, ocelEvent.Timestamp)).ToList();

    public async Task<IReadOnlyList<OcelCaseBounds>> GetCaseBoundsAsync(Guid businessProcessId, string caseObjectType, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default) =>
        await QueryAsync("""
            SELECT eo.object_id AS case_id, min(e.timestamp) AS min_ts, max(e.timestamp) AS max_ts
            FROM ocel_event_objects AS eo
            INNER JOIN ocel_events AS e ON e.business_process_id = eo.business_process_id AND e.event_id = eo.event_id
            WHERE eo.business_process_id = {bp:UUID} AND eo.object_type = {type:String}
            GROUP BY case_id
            HAVING max_ts >= {from:DateTime64(3)} AND min_ts <= {to:DateTime64(3)}
            ORDER BY case_id
            LIMIT {limit:Int32}
            """,
            reader => new OcelCaseBounds(reader["case_id"].ToString() ?? string.Empty, OcelTimestamps.ReadUtc(reader["min_ts"]), OcelTimestamps.ReadUtc(reader["max_ts"])),
            cancellationToken, ("bp", businessProcessId), ("type", caseObjectType), ("from", from), ("to", to), ("limit", limit));

    public async Task<IReadOnlyList<OcelEvent>> GetEventsByCaseIdsAsync(Guid businessProcessId, string caseObjectType, IReadOnlyCollection<string> caseIds, int limit, CancellationToken cancellationToken = default)
    {
        if (caseIds.Count == 0) return [];
        return await QueryAsync($$"""
            SELECT {{EventColumns}} FROM ocel_events AS e
            WHERE e.business_process_id = {bp:UUID} AND e.event_id IN (
                SELECT event_id FROM ocel_event_objects
                WHERE business_process_id = {bp:UUID} AND object_type = {type:String} AND object_id IN {ids:Array(String)})
            ORDER BY e.timestamp, e.seq, toString(e.event_id)
            LIMIT {limit:Int32}
            """, ReadOcelEvent, cancellationToken, ("bp", businessProcessId), ("type", caseObjectType), ("ids", caseIds.ToArray()), ("limit", limit));
    }

    public async Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByWindowAsync(Guid businessProcessId, string objectType, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default) =>
        // The limit caps the window's events, not the links, as in the in-memory store.
        await QueryLinksAsync($$"""
            SELECT {{LinkColumns}} FROM ocel_event_objects AS eo
            WHERE eo.business_process_id = {bp:UUID} AND eo.object_type = {type:String} AND eo.event_id IN (
                SELECT event_id FROM ocel_events
                WHERE business_process_id = {bp:UUID} AND timestamp >= {from:DateTime64(3)} AND timestamp < {to:DateTime64(3)}
                ORDER BY timestamp, seq, toString(event_id) LIMIT {limit:Int32})
            """, cancellationToken, ("bp", businessProcessId), ("type", objectType), ("from", from), ("to", to), ("limit", limit));

    public async Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByCaseIdsAsync(Guid businessProcessId, string objectType, IReadOnlyCollection<string> caseIds, CancellationToken cancellationToken = default)
    {
        if (caseIds.Count == 0) return [];
        return await QueryLinksAsync($"SELECT {LinkColumns} FROM ocel_event_objects AS eo WHERE eo.business_process_id = {{bp:UUID}} AND eo.object_type = {{type:String}} AND eo.object_id IN {{ids:Array(String)}}",
            cancellationToken, ("bp", businessProcessId), ("type", objectType), ("ids", caseIds.ToArray()));
    }

    public Task<IReadOnlyList<EventTrace>> GetLensTracesAsync(Guid businessProcessId, string objectType, DateTime from, DateTime to, PeriodScopeMode mode, int maxEvents, bool includeAttributes, CancellationToken cancellationToken = default) =>
        LensTraceComposer.ComposeAsync(this, businessProcessId, from, to, objectType, maxEvents, mode, includeAttributes, cancellationToken);

    public async Task<IReadOnlyList<string>> GetCaseIdsMatchingAsync(Guid businessProcessId, string caseObjectType, EventAttributeFilterChain chain, int limit, CancellationToken cancellationToken = default)
    {
        var caseFilters = chain.CaseFilters;
        // No case filters yields no case ids, not every case.
        if (caseFilters.Count == 0) return [];
        var rows = await QueryAsync("""
            SELECT eo.object_id AS case_id, e.metadata AS metadata
            FROM ocel_event_objects AS eo
            INNER JOIN ocel_events AS e ON e.business_process_id = eo.business_process_id AND e.event_id = eo.event_id
            WHERE eo.business_process_id = {bp:UUID} AND eo.object_type = {type:String}
            ORDER BY case_id
            """,
            reader => (CaseId: reader["case_id"].ToString() ?? string.Empty, Metadata: reader["metadata"] as Dictionary<string, string> ?? new Dictionary<string, string>()),
            cancellationToken, ("bp", businessProcessId), ("type", caseObjectType));
        return rows.GroupBy(row => row.CaseId, StringComparer.Ordinal)
            .Where(group => chain.Combinator == AttributeFilterCombinator.Or
                ? caseFilters.Any(filter => group.Any(row => filter.Matches(row.Metadata!)))
                : caseFilters.All(filter => group.Any(row => filter.Matches(row.Metadata!))))
            .Select(group => group.Key)
            .Take(limit)
            .ToList();
    }

    public async Task<IReadOnlyList<string>> SearchCaseIdsAsync(Guid businessProcessId, string caseObjectType, string query, int limit, int offset = 0, CancellationToken cancellationToken = default) =>
        await QueryAsync("""
            SELECT DISTINCT object_id FROM ocel_event_objects
            WHERE business_process_id = {bp:UUID} AND object_type = {type:String} AND startsWith(lowerUTF8(object_id), lowerUTF8({query:String}))
            ORDER BY object_id LIMIT {limit:Int32} OFFSET {offset:Int32}
            """, reader => reader.GetString(0), cancellationToken,
            ("bp", businessProcessId), ("type", caseObjectType), ("query", query), ("limit", limit), ("offset", Math.Max(0, offset)));

    public async Task<IReadOnlyList<string>> SearchAttributeValuesAsync(Guid businessProcessId, string attributeKey, string query, int limit, int offset = 0, CancellationToken cancellationToken = default) =>
        await QueryAsync("""
            SELECT DISTINCT metadata[{key:String}] AS value FROM ocel_events
            WHERE business_process_id = {bp:UUID} AND value != '' AND startsWith(lowerUTF8(value), lowerUTF8({query:String}))
            ORDER BY value LIMIT {limit:Int32} OFFSET {offset:Int32}
            """, reader => reader.GetString(0), cancellationToken,
            ("bp", businessProcessId), ("key", attributeKey), ("query", query), ("limit", limit), ("offset", Math.Max(0, offset)));

    public async Task<OcelObject?> GetObjectAsync(Guid businessProcessId, string objectId, CancellationToken cancellationToken = default) =>
        (await QueryAsync("""
            SELECT business_process_id, object_id, object_type, attributes, created_at, updated_at
            FROM ocel_objects FINAL WHERE business_process_id = {bp:UUID} AND object_id = {object_id:String}
            ORDER BY updated_at DESC LIMIT 1
            """,
            reader => new OcelObject(reader.GetGuid(0), reader.GetString(1), reader.GetString(2),
                reader["attributes"] as Dictionary<string, string> ?? new Dictionary<string, string>(),
                OcelTimestamps.ReadUtc(reader["created_at"]), OcelTimestamps.ReadUtc(reader["updated_at"])),
            cancellationToken, ("bp", businessProcessId), ("object_id", objectId))).FirstOrDefault();

    public Task PurgeEmployeeObjectsAsync(string employeeRowId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(cancellationToken,
        [
            "ALTER TABLE ocel_objects DELETE WHERE object_id = {id:String} AND object_type = 'Employee' SETTINGS mutations_sync = 1",
            "ALTER TABLE ocel_event_objects DELETE WHERE object_id = {id:String} AND object_type = 'Employee' SETTINGS mutations_sync = 1",
        ], ("id", employeeRowId));

    public Task DeleteByBusinessProcessAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(cancellationToken,
            [.. new[] { "ocel_events", "ocel_event_objects", "ocel_objects", "ocel_object_relations" }
                .Select(table => $"ALTER TABLE {table} DELETE WHERE business_process_id = {{bp:UUID}} SETTINGS mutations_sync = 1")],
            ("bp", businessProcessId));

    public Task DeleteByIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(cancellationToken,
            [.. new[] { "ocel_events", "ocel_event_objects", "ocel_object_relations" }
                .Select(table => $"ALTER TABLE {table} DELETE WHERE business_process_id = {{bp:UUID}} AND ingestion_job_id = {{job:UUID}} SETTINGS mutations_sync = 1")],
            ("bp", businessProcessId), ("job", ingestionJobId));

    public Task DeleteEventsNotInJobsAsync(Guid businessProcessId, IReadOnlyList<Guid> keepJobIds, CancellationToken cancellationToken = default) =>
        // Events without a job count as outside every kept job. Employee links and objects stay;
        // only "co-occurrence" relations go; derived objects are rebuilt after replay.
        ExecuteAsync(cancellationToken,
        [
            "ALTER TABLE ocel_events DELETE WHERE business_process_id = {bp:UUID} AND (ingestion_job_id IS NULL OR NOT has({keep:Array(UUID)}, assumeNotNull(ingestion_job_id))) SETTINGS mutations_sync = 1",
            "ALTER TABLE ocel_event_objects DELETE WHERE business_process_id = {bp:UUID} AND object_type != 'Employee' AND (ingestion_job_id IS NULL OR NOT has({keep:Array(UUID)}, assumeNotNull(ingestion_job_id))) SETTINGS mutations_sync = 1",
            "ALTER TABLE ocel_object_relations DELETE WHERE business_process_id = {bp:UUID} AND relation_type = 'co-occurrence' AND (ingestion_job_id IS NULL OR NOT has({keep:Array(UUID)}, assumeNotNull(ingestion_job_id))) SETTINGS mutations_sync = 1",
            "ALTER TABLE ocel_objects DELETE WHERE business_process_id = {bp:UUID} AND object_type != 'Employee' SETTINGS mutations_sync = 1",
        ], ("bp", businessProcessId), ("keep", keepJobIds.ToArray()));

    public Task<int> UpsertObjectsFromLinksAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default) =>
        MaterializeObjectsFromLinksAsync(businessProcessId, ingestionJobId, cancellationToken);

    /// <summary>Events of one job joined to their "Case" link (the first one per event).</summary>
    private Task<List<(string CaseId, OcelEvent Event)>> GetJobCaseEventsAsync(Guid businessProcessId, Guid ingestionJobId, int limit, CancellationToken cancellationToken) =>
        QueryAsync($$"""
            SELECT {{EventColumns}}, c.case_id AS case_id FROM ocel_events AS e
            INNER JOIN (SELECT event_id, any(object_id) AS case_id FROM ocel_event_objects
                        WHERE business_process_id = {bp:UUID} AND object_type = 'Case' GROUP BY event_id) AS c ON c.event_id = e.event_id
            WHERE e.business_process_id = {bp:UUID} AND e.ingestion_job_id = {job:UUID}
            ORDER BY e.timestamp, e.seq, toString(e.event_id)
            LIMIT {limit:Int32}
            """, reader => (reader["case_id"].ToString() ?? string.Empty, ReadOcelEvent(reader)), cancellationToken,
            ("bp", businessProcessId), ("job", ingestionJobId), ("limit", limit));

    public async Task<IReadOnlyList<EventTrace>> GetTracesByIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, int maxEvents, CancellationToken cancellationToken = default)
    {
        var traces = new List<EventTrace>();
        var byCase = new Dictionary<string, List<ActivityEvent>>(StringComparer.Ordinal);
        foreach (var (caseId, ocelEvent) in await GetJobCaseEventsAsync(businessProcessId, ingestionJobId, maxEvents, cancellationToken))
        {
            if (!byCase.TryGetValue(caseId, out var activities))
            {
                byCase[caseId] = activities = [];
                traces.Add(new EventTrace(caseId, activities));
            }
            // An end time before the start gives no duration; DurationSeconds counts only without an end time.
            TimeSpan? duration = ocelEvent.EndTimestamp is { } end
                ? end >= ocelEvent.Timestamp ? end - ocelEvent.Timestamp : null
                : ocelEvent.DurationSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null;
            activities.Add(new ActivityEvent(ocelEvent.Activity, ocelEvent.Timestamp, ocelEvent.EndTimestamp, duration, ocelEvent.Metadata));
        }
        return traces;
    }

    public async Task<IngestionQuality> GetIngestionQualityAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default)
    {
        var rows = (await GetJobCaseEventsAsync(businessProcessId, ingestionJobId, OcelReadLimits.MaxWindowEvents, cancellationToken))
            .Select(row => (row.CaseId, row.Event.Activity, row.Event.Timestamp)).ToList();
        // A duplicate is the same case, activity and exact timestamp; only the extra rows count.
        var duplicates = rows.GroupBy(row => row).Where(group => group.Count() > 1)
            .OrderBy(group => group.Key.Timestamp).ThenBy(group => group.Key.CaseId, StringComparer.Ordinal).ToList();
        return new IngestionQuality(
            rows.Count,
            rows.Select(row => row.CaseId).Distinct().Count(),
            rows.Select(row => row.Activity).Distinct().Count(),
            duplicates.Sum(group => group.Count() - 1),
            duplicates.Take(20).Select(group => new DuplicateEventSample(group.Key.CaseId, group.Key.Activity, DateTime.SpecifyKind(group.Key.Timestamp, DateTimeKind.Utc))).ToList());
    }

    public Task DeleteObjectTypeAsync(Guid businessProcessId, string objectType, CancellationToken cancellationToken = default) =>
        ExecuteAsync(cancellationToken,
        [
            "ALTER TABLE ocel_objects DELETE WHERE business_process_id = {bp:UUID} AND object_type = {type:String} SETTINGS mutations_sync = 1",
            "ALTER TABLE ocel_event_objects DELETE WHERE business_process_id = {bp:UUID} AND object_type = {type:String} SETTINGS mutations_sync = 1",
        ], ("bp", businessProcessId), ("type", objectType));

    public Task InsertObjectRelationsAsync(IReadOnlyList<OcelObjectRelation> relations, CancellationToken cancellationToken = default) =>
        BulkInsertRelationsAsync(relations, cancellationToken);

    public async Task<IReadOnlyList<OcelObjectRelation>> GetObjectRelationsAsync(Guid businessProcessId, string sourceId, CancellationToken cancellationToken = default) =>
        await QueryAsync($"SELECT {RelationColumns} FROM ocel_object_relations WHERE business_process_id = {{bp:UUID}} AND source_id = {{source_id:String}}",
            ReadObjectRelation, cancellationToken, ("bp", businessProcessId), ("source_id", sourceId));

    public async Task<bool> HasCanonicalMatchesAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        await ScalarAsync("SELECT 1 FROM ocel_object_relations WHERE business_process_id = {bp:UUID} AND relation_type = 'canonical_match' LIMIT 1",
            cancellationToken, ("bp", businessProcessId)) is not null and not DBNull;

    public Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default) =>
        GetAllEventsAsync(businessProcessId, limit, sourceSystems: null, cancellationToken);

    public async Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(Guid businessProcessId, int limit, IReadOnlyCollection<string>? sourceSystems, CancellationToken cancellationToken)
    {
        var sourceClause = sourceSystems is { Count: > 0 } ? "AND e.source_system IN {sources:Array(String)}" : string.Empty;
        return await QueryAsync($$"""
            SELECT {{EventColumns}} FROM ocel_events AS e
            WHERE e.business_process_id = {bp:UUID} {{sourceClause}}
            ORDER BY e.timestamp, e.seq, toString(e.event_id)
            LIMIT {limit:Int32}
            """, ReadOcelEvent, cancellationToken,
            [("bp", businessProcessId), ("limit", limit), .. sourceClause.Length > 0 ? [("sources", (object?)sourceSystems!.ToArray())] : Array.Empty<(string, object?)>()]);
    }

    public Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default) =>
        GetAllEventObjectsAsync(businessProcessId, limit, sourceSystems: null, cancellationToken);

    public async Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(Guid businessProcessId, int limit, IReadOnlyCollection<string>? sourceSystems, CancellationToken cancellationToken)
    {
        // With a source filter, a link is kept by its parent event's source system.
        var sourceClause = sourceSystems is { Count: > 0 }
            ? "AND eo.event_id IN (SELECT event_id FROM ocel_events WHERE business_process_id = {bp:UUID} AND source_system IN {sources:Array(String)})"
            : string.Empty;
        return await QueryLinksAsync($$"""
            SELECT {{LinkColumns}} FROM ocel_event_objects AS eo
            WHERE eo.business_process_id = {bp:UUID} {{sourceClause}}
            ORDER BY eo.event_id, eo.object_type, eo.object_id
            LIMIT {limit:Int32}
            """, cancellationToken,
            [("bp", businessProcessId), ("limit", limit), .. sourceClause.Length > 0 ? [("sources", (object?)sourceSystems!.ToArray())] : Array.Empty<(string, object?)>()]);
    }

    public async Task<IReadOnlyList<OcelObjectRelation>> GetAllObjectRelationsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default) =>
        await QueryAsync($"SELECT {RelationColumns} FROM ocel_object_relations WHERE business_process_id = {{bp:UUID}} LIMIT {{limit:Int32}}",
            ReadObjectRelation, cancellationToken, ("bp", businessProcessId), ("limit", limit));

    public async Task<IReadOnlyDictionary<string, int>> GetObjectCountsByTypeAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        (await QueryAsync("SELECT object_type, uniqExact(object_id) AS objects FROM ocel_event_objects WHERE business_process_id = {bp:UUID} GROUP BY object_type",
            reader => (Type: reader.GetString(0), Count: Convert.ToInt32(reader["objects"])), cancellationToken, ("bp", businessProcessId)))
            .ToDictionary(row => row.Type, row => row.Count);

    public IAsyncEnumerable<ReplayTransition> StreamReplayTransitionsAsync(Guid businessProcessId, DateTime fromUtc, DateTime toUtc, int maxTokens, string caseObjectType, CancellationToken cancellationToken = default) =>
        LoadTransitionsAsync(businessProcessId, fromUtc, toUtc, maxTokens, caseObjectType, cancellationToken);

    public async Task<IReadOnlyList<OcelEvent>> GetObjectHistoryAsync(Guid businessProcessId, string objectType, string objectId, CancellationToken cancellationToken = default) =>
        await QueryAsync($$"""
            SELECT {{EventColumns}} FROM ocel_events AS e
            WHERE e.business_process_id = {bp:UUID} AND e.event_id IN (
                SELECT event_id FROM ocel_event_objects WHERE business_process_id = {bp:UUID} AND object_type = {type:String} AND object_id = {object_id:String})
            ORDER BY e.timestamp, e.seq, toString(e.event_id)
            """, ReadOcelEvent, cancellationToken, ("bp", businessProcessId), ("type", objectType), ("object_id", objectId));

    // The aggregate reads load the scope's events and links (source and type filters in SQL) and
    // then apply the same scoping and builders as the in-memory store.
    private async Task<InMemoryOcelEventStore> LoadScopeAsync(OcelAggregateScope scope, bool withRelations, CancellationToken cancellationToken)
    {
        scope.Validate();
        var store = new InMemoryOcelEventStore();
        await store.BulkInsertEventsAsync(await GetAllEventsAsync(scope.BusinessProcessId, OcelReadLimits.MaxWindowEvents, scope.SourceSystems, cancellationToken), cancellationToken);
        var typeClause = scope.HasObjectTypeFilter ? "AND eo.object_type IN {types:Array(String)}" : string.Empty;
        await store.BulkInsertEventObjectsAsync(await QueryLinksAsync(
            $"SELECT {LinkColumns} FROM ocel_event_objects AS eo WHERE eo.business_process_id = {{bp:UUID}} {typeClause}", cancellationToken,
            [("bp", scope.BusinessProcessId), .. typeClause.Length > 0 ? [("types", (object?)scope.ObjectTypes!.ToArray())] : Array.Empty<(string, object?)>()]), cancellationToken);
        if (withRelations)
            await store.InsertObjectRelationsAsync(await GetAllObjectRelationsAsync(scope.BusinessProcessId, OcelReadLimits.MaxWindowEvents, cancellationToken), cancellationToken);
        return store;
    }

    public async Task<OcDfg> GetOcDfgAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default) =>
        await (await LoadScopeAsync(scope, false, cancellationToken)).GetOcDfgAsync(scope, cancellationToken);

    public async Task<IReadOnlyList<ObjectTypeSummary>> GetObjectTypeSummariesAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default) =>
        await (await LoadScopeAsync(scope, false, cancellationToken)).GetObjectTypeSummariesAsync(scope, cancellationToken);

    public async Task<IReadOnlyList<ObjectLifecycleModel>> GetObjectLifecyclesAsync(OcelAggregateScope scope, IReadOnlyDictionary<string, string> stateAttributeByType, CancellationToken cancellationToken = default) =>
        await (await LoadScopeAsync(scope, false, cancellationToken)).GetObjectLifecyclesAsync(scope, stateAttributeByType, cancellationToken);

    public async Task<ObjectTypeInteractions> GetObjectInteractionsAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default) =>
        await (await LoadScopeAsync(scope, true, cancellationToken)).GetObjectInteractionsAsync(scope, cancellationToken);

    public async Task<ObjectIdPage> GetObjectIdsAsync(Guid businessProcessId, string objectType, IReadOnlyCollection<string> sourceSystems, int limit, CancellationToken cancellationToken = default)
    {
        var sourceClause = sourceSystems is { Count: > 0 }
            ? "AND event_id IN (SELECT event_id FROM ocel_events WHERE business_process_id = {bp:UUID} AND source_system IN {sources:Array(String)})"
            : string.Empty;
        // limit + 1 ids tell whether the page is truncated.
        var ids = await QueryAsync($$"""
            SELECT DISTINCT object_id FROM ocel_event_objects
            WHERE business_process_id = {bp:UUID} AND object_type = {type:String} {{sourceClause}}
            ORDER BY object_id LIMIT {limit:Int32}
            """, reader => reader.GetString(0), cancellationToken,
            [("bp", businessProcessId), ("type", objectType), ("limit", limit + 1), .. sourceClause.Length > 0 ? [("sources", (object?)sourceSystems.ToArray())] : Array.Empty<(string, object?)>()]);
        var truncated = ids.Count > limit;
        return new ObjectIdPage(truncated ? ids.Take(limit).ToList() : ids, truncated);
    }
}
