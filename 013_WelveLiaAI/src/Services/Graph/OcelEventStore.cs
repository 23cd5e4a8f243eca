using System.Data.Common;
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Ocpm;

namespace WelveLia.AI.Services.Graph;

/// <summary>
/// OCEL Event Store на ClickHouse. Все запросы параметризованные через
/// <c>{name:Type}</c>-синтаксис драйвера — конкатенация пользовательского ввода
/// в SQL запрещена (CWE-89).
/// </summary>
/// <remarks>
/// Использует <see cref="EnsureTablesExistAsync"/> (прямой DDL) вместо
/// EF Core миграций — таблицы живут в отдельной БД ClickHouse и не
/// интегрируются с PostgreSQL-миграциями.
/// </remarks>
public sealed partial class OcelEventStore(
    Func<ClickHouseConnection> connectionFactory,
    ILogger<OcelEventStore> logger) : IOcelEventStore, IOcpmAggregateReader
{
    // Static для process-lifetime — EnsureTablesExistAsync делает 4 CREATE + 7 ALTER.
    // Без флага эти вызовы выполнялись бы на каждом Query/Write.
    // Теперь bootstrap выполняется в первом вызове процесса, остальные
    // возвращаются мгновенно (IF NOT EXISTS идемпотентно, но пропуск дешевле).
    private static volatile bool _tablesEnsured;

    private const string WindowQuerySettings = "SETTINGS max_bytes_before_external_sort = 2000000000";

    /// <summary>
    /// Double-checked flag. The first check skips the lock once bootstrap has succeeded. The second
    /// check, under the lock, stops callers that queued behind the first one from repeating the
    /// DDL. WaitAsync sits outside the try, so a cancelled wait never releases a slot it did not
    /// take.
    /// </summary>
    private async Task EnsureTablesOnceAsync(CancellationToken cancellationToken)
    {
        if (_tablesEnsured)
        {
            return;
        }

        await EnsureLock.WaitAsync(cancellationToken);
        try
        {
            if (_tablesEnsured)
            {
                return;
            }

            await EnsureTablesExistAsync(cancellationToken);
            // The flag is set only after every CREATE and ALTER has succeeded. If any statement
            // throws, the flag stays false and the next call retries the whole bootstrap.
            _tablesEnsured = true;
            logger.LogInformation("OCEL: lazy table bootstrap выполнен (первый CH-вызов в процессе)");
        }
        finally
        {
            EnsureLock.Release();
        }
    }

    public string EngineName => "clickhouse";

    /// <summary>
    /// Открывает соединение. Любой сбой <c>OpenAsync</c> (сеть/аутентификация)
    /// трактуется как <see cref="OcelStoreUnavailableException"/>: engine
    /// намеренно держит исключения драйвера ClickHouse вне
    /// Application-слоя, который резолвит HTTP-статусы по типу исключения.
    /// </summary>
    private async Task<ClickHouseConnection> OpenConnectionAsync(
        CancellationToken cancellationToken)
    {
        // On an open failure the connection is disposed here, since the caller never receives it.
        // Cancellation is excluded from the catch and propagates as OperationCanceledException
        // instead of being turned into store-unavailable.
        var connection = connectionFactory();
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await connection.DisposeAsync();
            throw new OcelStoreUnavailableException(
                "Хранилище событий недоступно", exception);
        }
    }

    /// <summary>
    /// Создаёт таблицы OCEL (если их нет). Идемпотентно.
    /// Прямой DDL — не через EF Core (отдельный engine, другая БД).
    /// </summary>
    public async Task EnsureTablesExistAsync(CancellationToken cancellationToken = default)
    {
        // All CREATE statements run before the ALTERs below, because the ALTERs require the tables
        // to exist.
        string[] ddlStatements =
        [
            // ocel_events — append-only журнал событий процесса.
            //
            // PRIMARY KEY = ORDER BY: PRIMARY KEY без ORDER BY
            // не компилируемый DDL — MergeTree требует ORDER BY. PRIMARY KEY дублировал бы
            // префикс ORDER BY.
            // Дубликаты по ключу сортировки MergeTree не устраняет.
            //
            // bloom_filter на source_system: без индекса WHERE-фильтр по источнику
            // сканирует все гранулы колонки. С bloom-фильтром — проверка per-grain
            // на "может ли источник быть здесь?", non-matching grain'ы пропускаются без чтения column.
            // GRANULARITY 4 = один индекс на 4 гранулы — баланс
            // размера индекса и селективности.
            """
            CREATE TABLE IF NOT EXISTS ocel_events (
                business_process_id UUID,
                event_id UUID,
                timestamp DateTime64(3),
                activity String,
                source_system String,
                ingestion_job_id Nullable(UUID),
                attribution_tier UInt8,
                duration_seconds Nullable(Int64),
                seq UInt32 DEFAULT 0,
                metadata Map(String, String),
                processed_at DateTime64(3),
                end_timestamp Nullable(DateTime64(3)),
                INDEX idx_source_system source_system TYPE bloom_filter GRANULARITY 4
            ) ENGINE = MergeTree()
            ORDER BY (business_process_id, timestamp, event_id)
            """,

            // ocel_event_objects — связь event ↔ object (1:N декомпозиция).
            """
            CREATE TABLE IF NOT EXISTS ocel_event_objects (
                business_process_id UUID,
                event_id UUID,
                object_id String,
                object_type String,
                qualifier String,
                confidence Float32,
                split_pct Float32,
                tier UInt8,
                ingestion_job_id Nullable(UUID)
            ) ENGINE = MergeTree()
            ORDER BY (business_process_id, event_id, object_id)
            """,

            // ocel_objects — каталог объектов процесса (OCEL 2.0 Object identifier).
            // ORDER BY (business_process_id, object_id) — каждый объект identified
            // уникально внутри процесса; ReplacingMergeTree оставляет последнюю версию по updated_at.
            """
            CREATE TABLE IF NOT EXISTS ocel_objects (
                business_process_id UUID,
                object_id String,
                object_type String,
                attributes Map(String, String),
                created_at DateTime64(3),
                updated_at DateTime64(3)
            ) ENGINE = ReplacingMergeTree(updated_at)
            ORDER BY (business_process_id, object_id)
            """,

            // ocel_object_relations — связи между объектами.
            """
            CREATE TABLE IF NOT EXISTS ocel_object_relations (
                business_process_id UUID,
                source_id String,
                target_id String,
                source_type String,
                target_type String,
                relation_type String,
                valid_from DateTime64(3),
                valid_to Nullable(DateTime64(3)),
                ingestion_job_id Nullable(UUID)
            ) ENGINE = MergeTree()
            ORDER BY (business_process_id, source_id, target_id)
            """
        ];

        await using var connection = await OpenConnectionAsync(cancellationToken);

        // Statements run one by one on one connection. If one fails, the rest are skipped and the
        // exception propagates; rerunning is harmless because each statement is IF NOT EXISTS.
        foreach (var ddl in ddlStatements)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = ddl;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Идемпотентная миграция существующих таблиц (если они были созданы
        // более ранней версией схемы). Добирает колонки/индекс, которых нет в CREATE TABLE IF NOT EXISTS.
        // Каждый ADD обёрнут в IF NOT EXISTS — повторный запуск не падает.
        string[] migrationStatements =
        [
            "ALTER TABLE ocel_events ADD COLUMN IF NOT EXISTS ingestion_job_id Nullable(UUID) AFTER source_system",
            // In-event ordering и end_timestamp (OCEL 2.0 LOG.md: time-and-order).
            "ALTER TABLE ocel_events ADD COLUMN IF NOT EXISTS seq UInt32 DEFAULT 0 AFTER duration_seconds",
            "ALTER TABLE ocel_events ADD COLUMN IF NOT EXISTS end_timestamp Nullable(DateTime64(3)) AFTER processed_at",
            // ingestion_job_id в object-таблицах — без колонки
            // запросы падали с UNKNOWN_IDENTIFIER.
            "ALTER TABLE ocel_event_objects ADD COLUMN IF NOT EXISTS ingestion_job_id Nullable(UUID)",
            "ALTER TABLE ocel_object_relations ADD COLUMN IF NOT EXISTS ingestion_job_id Nullable(UUID)",
            "ALTER TABLE ocel_events ADD INDEX IF NOT EXISTS idx_source_system source_system TYPE bloom_filter GRANULARITY 4",
            // Материализовать индекс на существующих кусках — иначе селекты по
            // старым партициям остаются полными сканами.
            "ALTER TABLE ocel_events MATERIALIZE INDEX idx_source_system"
        ];

        // Order matters: ADD INDEX must run before MATERIALIZE INDEX, and both need the CREATE
        // loop above to have finished. Each call to this public method runs MATERIALIZE again over
        // the existing parts.
        foreach (var ddl in migrationStatements)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = ddl;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        logger.LogDebug("OCEL: 4 таблицы созданы/проверены + P2 миграция применена");
    }

    /// <summary>
    /// This overload passes no source filter, so events from every source system are returned.
    /// </summary>
    public Task<IReadOnlyList<OcelEvent>> GetEventsAsync(
        Guid businessProcessId,
        DateTime from,
        DateTime to,
        int limit,
        CancellationToken cancellationToken = default)
        => GetEventsAsync(businessProcessId, from, to, limit, sourceSystems: null, cancellationToken);

    /// <summary>
    /// Чтение событий с опциональным source-фильтром («фильтр события по
    /// источнику»). <paramref name="sourceSystems"/>
    /// — коллекция имён источников; OR-семантика.
    /// </summary>
    public async Task<IReadOnlyList<OcelEvent>> GetEventsAsync(
        Guid businessProcessId,
        DateTime from,
        DateTime to,
        int limit,
        IReadOnlyCollection<string>? sourceSystems,
        CancellationToken cancellationToken)
    {
        await EnsureTablesOnceAsync(cancellationToken);

        // A null or empty collection means no source restriction, not "match nothing". The IN
        // clause and its parameter are added only together.
        var hasSourceFilter = sourceSystems is { Count: > 0 };
        var sourceClause = hasSourceFilter
            ? "AND source_system IN {source_systems:Array(String)}"
            : string.Empty;
        // In the $$ raw string, single braces are driver parameter placeholders and double braces
        // are C# interpolation. Only the fixed sourceClause text is interpolated. The window is
        // half-open: [from, to). Ordering by seq and then by the text of event_id gives a
        // repeatable order among events with equal timestamps.
        var sql = $$"""
            SELECT business_process_id, event_id, timestamp, activity, source_system,
                   ingestion_job_id, attribution_tier, duration_seconds, seq, metadata, processed_at, end_timestamp
            FROM ocel_events
            WHERE business_process_id = {business_process_id:UUID}
              AND timestamp >= {from:DateTime64(3)}
              AND timestamp < {to:DateTime64(3)}
              {{sourceClause}}
            ORDER BY timestamp, seq, toString(event_id)
            LIMIT {limit:Int32}
            """;

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();

        command.CommandText = sql;
        AddParameter(command, "business_process_id", businessProcessId);
        AddParameter(command, "from", from);
        AddParameter(command, "to", to);
        AddParameter(command, "limit", limit);
        if (hasSourceFilter)
        {
            // Array-тип параметра драйвера: имена источников — строковый массив.
            AddParameter(command, "source_systems", sourceSystems!.ToArray());
        }

        var results = new List<OcelEvent>();

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(ReadOcelEvent(reader));
        }

        // Предупреждение при исчерпании лимита: выборка без count молча
        // обрезает журнал. Точная пагинация — через QueryEventLogAsync.
        if (results.Count >= limit)
        {
            // The warning also fires when the window holds exactly limit rows, which is why it
            // says "may be". For example, a limit of 500 with 500 matching events still logs.
            logger.LogWarning(
                "OCEL GetEventsAsync: достигнут лимит {Limit} для BP {BusinessProcessId} в окне {From}..{To}. Результат может быть неполным.",
                limit, businessProcessId, from, to);
        }

        return results;
    }

    public async Task<EventLogPage> QueryEventLogAsync(
        EventLogQuery query,
        CancellationToken cancellationToken = default)
    {
        await EnsureTablesOnceAsync(cancellationToken);

        // The process clause is always the first entry, so every page and count is scoped to one
        // business process. Later clauses are AND-joined.
        var clauses = new List<string> { "business_process_id = {business_process_id:UUID}" };
        var parameters = new List<(string Name, object? Value)>
        {
            ("business_process_id", query.BusinessProcessId)
        };

        // Each bound is optional, and together they form the half-open window [From, To).
        if (query.From is { } from)
        {
            clauses.Add("timestamp >= {from:DateTime64(3)}");
            parameters.Add(("from", from));
        }
        if (query.To is { } to)
        {
            clauses.Add("timestamp < {to:DateTime64(3)}");
            parameters.Add(("to", to));
        }
        // As with the other array filters, an empty collection adds no clause instead of matching
        // nothing.
        if (query.SourceSystems is { Count: > 0 })
        {
            clauses.Add("source_system IN {sources:Array(String)}");
            parameters.Add(("sources", query.SourceSystems.ToArray()));
        }
        if (query.IngestionJobIds is { Count: > 0 })
        {
            // Rows whose ingestion_job_id is NULL never match this IN, so selecting any job hides
            // events that have no job.
            clauses.Add("ingestion_job_id IN {jobs:Array(UUID)}");
            parameters.Add(("jobs", query.IngestionJobIds.ToArray()));
        }
        if (query.Tiers is { Count: > 0 })
        {
            clauses.Add("attribution_tier IN {tiers:Array(UInt8)}");
            parameters.Add(("tiers", query.Tiers.ToArray()));
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // ILIKE — регистронезависимое сравнение. Экранирование LIKE-спецсимволов
            // обязательно, иначе search по «Order_Created» матчит «OrderXCreated».
            // Параметр (CWE-89), конкатенация запрещена.
            clauses.Add("(activity ILIKE {search:String} OR arrayExists(value -> value ILIKE {search:String}, mapValues(metadata)))");
            // The term is trimmed, then escaped, then wrapped in % for substring matching. For
            // example, " 50%_off " becomes %50\%\_off%. The single value is bound to both {search}
            // placeholders in the clause.
            parameters.Add(("search", $"%{EscapeLike(query.Search.Trim())}%"));
        }
        if (query.MetadataFilters is { Count: > 0 } metadataFilters)
        {
            // metadata — Map(String, String): пара ключ/значение сопоставляется
            // индексируемым доступом metadata[key] (конкатенация в SQL запрещена).
            for (var i = 0; i < metadataFilters.Count; i++)
            {
                var filter = metadataFilters[i];
                // In the interpolated string, doubled braces become literal braces. For i = 0 the
                // clause reads metadata[{mf_key_0:String}] = {mf_val_0:String}. The index keeps
                // each pair's parameters distinct, and all pairs are AND-combined. In ClickHouse a
                // missing map key reads as the empty string, so a filter with an empty value also
                // matches events that lack the key.
                clauses.Add($"metadata[{{mf_key_{i}:String}}] = {{mf_val_{i}:String}}");
                parameters.Add(($"mf_key_{i}", filter.Key));
                parameters.Add(($"mf_val_{i}", filter.Value));
            }
        }

        var whereClause = string.Join("\n              AND ", clauses);
        // A non-empty metadata key replaces SortField entirely.
        var hasMetadataSort = !string.IsNullOrEmpty(query.SortMetadataKey);
        // Ключ сортировки по metadata передаётся параметром (CWE-89).
        var sortColumn = hasMetadataSort
            ? "metadata[{sort_meta_key:String}]"
            : SortColumn(query.SortField);
        // Direction applies only to the chosen column. The trailing event_id is always ascending,
        // so rows with equal sort values keep the same order across offsets.
        var direction = query.SortDescending ? "DESC" : "ASC";
        // Out-of-range paging is corrected rather than rejected. For example, Limit 0 becomes 1,
        // Limit 5000 becomes 1000, and Offset -10 becomes 0.
        var limit = Math.Clamp(query.Limit, 1, 1000);
        var offset = Math.Max(0, query.Offset);

        // ORDER BY receives only text from SortColumn, the fixed metadata[...] placeholder and ASC
        // or DESC. Caller strings reach the SQL only as parameters.
        var pageSql = $$"""
            SELECT business_process_id, event_id, timestamp, activity, source_system,
                   ingestion_job_id, attribution_tier, duration_seconds, seq, metadata, processed_at, end_timestamp
            FROM ocel_events
            WHERE {{whereClause}}
            ORDER BY {{sortColumn}} {{direction}}, event_id
            LIMIT {limit:Int32} OFFSET {offset:Int32}
            """;
        // The count shares the WHERE text and filter parameters with the page query. It takes no
        // sort key, limit or offset, so the total covers every match, not just the page.
        var countSql = $"SELECT count() FROM ocel_events WHERE {whereClause}";

        await using var connection = await OpenConnectionAsync(cancellationToken);

        // count() отдельным запросом: итог списка событий = полное совпадение
        // фильтра, не видимая страница.
        long total;
        await using (var countCommand = connection.CreateCommand())
        {
            countCommand.CommandText = countSql;
            foreach (var (name, value) in parameters)
            {
                AddParameter(countCommand, name, value);
            }
            var countScalar = await countCommand.ExecuteScalarAsync(cancellationToken);
            // A null scalar counts as zero matches.
            total = countScalar is null ? 0 : Convert.ToInt64(countScalar);
        }

        var rows = new List<OcelEvent>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = pageSql;
            foreach (var (name, value) in parameters)
            {
                AddParameter(command, name, value);
            }
            if (hasMetadataSort)
            {
                // Only the page query references sort_meta_key, so the key is bound here and not
                // on the count command.
                AddParameter(command, "sort_meta_key", query.SortMetadataKey);
            }
            AddParameter(command, "limit", limit);
            AddParameter(command, "offset", offset);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                rows.Add(ReadOcelEvent(reader));
            }
        }

        return new EventLogPage(rows, total);
    }

    public async Task<EventLogSchema> GetEventLogSchemaAsync(
        Guid businessProcessId,
        CancellationToken cancellationToken = default)
    {
        await EnsureTablesOnceAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // groupUniqArrayArray(mapKeys(metadata)) собирает уникальные ключи метаданных.
        // Порядок groupUniq* непредсказуем, поэтому arraySort даёт лексикографический
        // порядок фасета, а arraySlice ограничивает ответ 200 ключами на широких данных.
        command.CommandText = """
            SELECT arraySlice(arraySort(groupUniqArrayArray(mapKeys(metadata))), 1, 200) AS attr_keys,
                   arraySort(groupUniqArray(source_system)) AS source_systems,
                   arraySort(groupUniqArray(attribution_tier)) AS tiers
            FROM ocel_events
            WHERE business_process_id = {business_process_id:UUID}
            """;
        AddParameter(command, "business_process_id", businessProcessId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An aggregate without GROUP BY yields empty arrays when the process has no events. This
        // branch only guards against a reader with no row at all.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new EventLogSchema([], [], []);
        }

        // Null array items become empty strings, not nulls.
        var attributeKeys = ReadArray(reader.GetValue(0), item => item?.ToString() ?? string.Empty);
        var sourceSystems = ReadArray(reader.GetValue(1), item => item?.ToString() ?? string.Empty);
        var tiers = ReadArray(reader.GetValue(2), Convert.ToByte);
        return new EventLogSchema(attributeKeys, sourceSystems, tiers);
    }

    /// <summary>
    /// Значение колонки-Array от драйвера: строгий тип <c>T[]</c> или
    /// совместимая последовательность — без исключения на
    /// неожиданном типе.
    /// </summary>
    private static IReadOnlyList<T> ReadArray<T>(object? value, Func<object?, T> convert) =>
        value switch
        {
            T[] typed => typed,
            System.Collections.IEnumerable sequence =>
                sequence.Cast<object?>().Select(convert).ToList(),
            _ => []
        };

    /// <summary>
    /// Unknown or default enum values fall back to timestamp, so any SortField value yields a valid
    /// column.
    /// </summary>
    private static string SortColumn(EventLogSortField field) => field switch
    {
        EventLogSortField.Activity => "activity",
        EventLogSortField.Duration => "duration_seconds",
        EventLogSortField.SourceSystem => "source_system",
        EventLogSortField.ProcessedAt => "processed_at",
        _ => "timestamp"
    };

    /// <summary>
    /// Backslash is escaped first, so the backslashes added for % and _ are not doubled again. For
    /// example, a\b_ becomes a\\b\_.
    /// </summary>
    private static string EscapeLike(string term) =>
        term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    // HasEventsForIngestionJobAsync — проверка наличия событий ingestion-прогона.
    // LIMIT 1 прерывает сканирование на первом match.
    public async Task<bool> HasEventsForIngestionJobAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default)
    {
        await EnsureTablesOnceAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM ocel_events
            WHERE business_process_id = {business_process_id:UUID}
              AND ingestion_job_id = {ingestion_job_id:UUID}
            LIMIT 1
            """;
        AddParameter(command, "business_process_id", businessProcessId);
        AddParameter(command, "ingestion_job_id", ingestionJobId);

        // With no matching row the scalar comes back null; DBNull is also treated as "no events".
        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        // Events with a NULL ingestion_job_id never equal the parameter, so they are never counted
        // for a job.
        return scalar is not null and not DBNull;
    }

    // Порт ISP: существование событий в CH. LIMIT 1 прерывает
    // сканирование на первой записи — без полного подсчёта.
    public async Task<bool> HasEventsAsync(
        Guid businessProcessId,
        CancellationToken cancellationToken = default)
    {
        await EnsureTablesOnceAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM ocel_events
            WHERE business_process_id = {business_process_id:UUID}
            LIMIT 1
            """;
        AddParameter(command, "business_process_id", businessProcessId);

        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        return scalar is not null and not DBNull;
    }

    // Helpers

    private static OcelEvent ReadOcelEvent(DbDataReader reader)
    {
        // Columns are read by name, so SELECT column order is free, but every name read here must
        // be selected.
        var businessProcessId = reader.GetGuid(reader.GetOrdinal("business_process_id"));
        var eventId = reader.GetGuid(reader.GetOrdinal("event_id"));
        // OCEL 2.0 (LOG.md, time-and-order): timestamp — UTC;
        // чтение нормализует Kind × колоночный Timezone на границе (OcelTimestamps).
        var timestamp = OcelTimestamps.ReadUtc(reader["timestamp"]);
        var activity = reader["activity"].ToString() ?? string.Empty;
        var sourceSystem = reader["source_system"].ToString() ?? string.Empty;
        // Any stored byte is cast to AttributionTier, including values outside the enum's named
        // members.
        var attributionTier = Convert.ToByte(reader["attribution_tier"]);
        var durationSeconds = reader.IsDBNull(reader.GetOrdinal("duration_seconds"))
            ? (long?)null
            : Convert.ToInt64(reader["duration_seconds"]);
        var metadataObj = reader["metadata"];
        // A metadata value of any other runtime type yields an empty dictionary instead of an
        // exception.
        var metadata = metadataObj as Dictionary<string, string> ?? new Dictionary<string, string>();
        var processedAt = OcelTimestamps.ReadUtc(reader["processed_at"]);
        var ingestionJobId = reader.IsDBNull(reader.GetOrdinal("ingestion_job_id"))
            ? (Guid?)null
            : reader.GetGuid(reader.GetOrdinal("ingestion_job_id"));
        // seq is UInt32 in storage. Convert.ToInt32 throws OverflowException for values above
        // int.MaxValue.
        var seq = Convert.ToInt32(reader["seq"]);
        var endTimestamp = reader.IsDBNull(reader.GetOrdinal("end_timestamp"))
            ? (DateTime?)null
            : OcelTimestamps.ReadUtc(reader["end_timestamp"]);

        return new OcelEvent(
            businessProcessId,
            eventId,
            timestamp,
            activity,
            sourceSystem,
            (AttributionTier)attributionTier,
            durationSeconds,
            metadata,
            processedAt,
            ingestionJobId,
            seq,
            endTimestamp);
    }

    private static OcelObjectRelation ReadObjectRelation(DbDataReader reader)
    {
        var businessProcessId = reader.GetGuid(reader.GetOrdinal("business_process_id"));
        var sourceId = reader["source_id"].ToString() ?? string.Empty;
        var targetId = reader["target_id"].ToString() ?? string.Empty;
        var sourceType = reader["source_type"].ToString() ?? string.Empty;
        var targetType = reader["target_type"].ToString() ?? string.Empty;
        var relationType = reader["relation_type"].ToString() ?? string.Empty;
        var validFrom = OcelTimestamps.ReadUtc(reader["valid_from"]);
        DateTime? validTo = reader.IsDBNull(reader.GetOrdinal("valid_to"))
            ? null
            : OcelTimestamps.ReadUtc(reader["valid_to"]);

        return new OcelObjectRelation(
            businessProcessId, sourceId, targetId, sourceType, targetType,
            relationType, validFrom, validTo, null);
    }

    public async Task<IReadOnlyList<OcelEventObject>> GetEventObjectsByEventIdsAsync(
        Guid businessProcessId,
        IReadOnlyList<Guid> eventIds,
        CancellationToken cancellationToken = default)
    {
        // An empty id list returns before bootstrap and opens no connection.
        if (eventIds.Count == 0)
            return [];

        await EnsureTablesOnceAsync(cancellationToken);

        var results = new List<OcelEventObject>();

        // Идентификаторы событий передаются чанками по 2000, чтобы
        // ограничить размер IN-массива в одном запросе.
        const int chunkSize = 2000;
        // For example, 4500 ids make three queries of 2000, 2000 and 500. Results are appended in
        // chunk order. An id repeated in different chunks returns its rows again.
        for (var offset = 0; offset < eventIds.Count; offset += chunkSize)
        {
            var chunk = eventIds.Skip(offset).Take(chunkSize).ToArray();

            // Each chunk opens its own connection and disposes it at the end of the iteration.
            await using var connection = await OpenConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT business_process_id, event_id, object_id, object_type, qualifier, confidence, split_pct, tier
                FROM ocel_event_objects
                WHERE business_process_id = {business_process_id:UUID} AND event_id IN {event_ids:Array(UUID)}
                """;
            AddParameter(command, "business_process_id", businessProcessId);
            AddParameter(command, "event_ids", chunk);

            results.AddRange(await ReadEventObjects(command, cancellationToken));
        }

        return results;
    }
}
