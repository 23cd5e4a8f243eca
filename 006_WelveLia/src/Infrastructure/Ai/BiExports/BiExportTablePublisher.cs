/*
 * Publishes one export's dataset, keyed by its number, into PostgreSQL tables in the BI export
 * schema. PublishAsync bulk-loads events and three metric lists into unlogged load_ tables with
 * binary COPY. It joins them into a staging event log with flattened attribute and calendar
 * columns, fills staging throughput and timeline tables, indexes and counts the staging log, then
 * swaps staging into the visible names in one short transaction. Every step runs in order on one
 * connection, and the load tables are dropped afterwards in all cases. DropAsync removes the
 * visible, load and staging tables for a number.
 */
using System.Globalization;
using System.Text.Json;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Npgsql;

using NpgsqlTypes;

using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Mining.Algorithms.BiExports;
using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Infrastructure.Ai.BiExports;

/// <summary>
/// Публикует dataset выгрузки в таблицы схемы BI-выгрузки.
/// Данные пишутся COPY во временные и подготовительные таблицы; видимые таблицы
/// переключаются rename в одной короткой транзакции.
/// </summary>
public sealed class BiExportTablePublisher
{
    /// <summary>
    /// Appended to the visible table name to form its staging name. SwapAsync renames a staging
    /// table back to the name without it, so both sides rely on this one value.
    /// </summary>
    private const string StagingSuffix = "__staging";
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Read on each call to LockTimeoutSql, so a changed PublishLockTimeoutSeconds applies to the
    /// next swap or drop.
    /// </summary>
    private readonly IOptions<BiExportOptions> _options;
    private readonly ILogger<BiExportTablePublisher> _logger;

    public BiExportTablePublisher(IConfiguration configuration, IOptions<BiExportOptions> options, ILogger<BiExportTablePublisher> logger)
    {
        _configuration = configuration;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Создает или обновляет свежие таблицы выгрузки под <paramref name="number"/>; возвращает число строк журнала.
    /// Публикация атомарна: падение COPY/materialization никогда не удаляет уже работающую выгрузку.
    /// </summary>
    public async Task<long> PublishAsync(long number, BiExportDataset dataset, CancellationToken cancellationToken)
    {
        // A null dataset throws before any connection is opened or any table is touched.
        ArgumentNullException.ThrowIfNull(dataset);
        await using var connection = new NpgsqlConnection(ConnectionString());
        await connection.OpenAsync(cancellationToken);
        // Set only after the swap commits. It tells the finally block whether staging tables still
        // need dropping; after a good swap they have already been renamed away.
        var published = false;
        try
        {
            await ExecuteAsync(connection, $"CREATE SCHEMA IF NOT EXISTS {SchemaNames.BiExport};", cancellationToken);

            // Clears tables left by an earlier failed run for the same number. The CREATE
            // statements below have no IF NOT EXISTS and would fail on them.
            await ExecuteAsync(connection, DropLoadTablesSql(number) + DropStagingTablesSql(number), cancellationToken);
            await ExecuteAsync(connection, CreateLoadTablesSql(number), cancellationToken);
            // All four load tables must be filled before the staging SQL runs, because it joins
            // all of them.
            await CopyEventsAsync(connection, number, dataset, cancellationToken);
            await CopyCaseMetricsAsync(connection, number, dataset.CaseMetrics, cancellationToken);
            await CopyStatusMetricsAsync(connection, number, dataset.StatusMetrics, cancellationToken);
            await CopyTransitionMetricsAsync(connection, number, dataset.TransitionMetrics, cancellationToken);
            await ExecuteAsync(connection, BuildEventLogStagingSql(number, dataset.AttributeOrder), cancellationToken);
            // Throughput and timeline staging tables do not depend on the load tables. They are
            // created empty here and filled by the two COPY calls that follow.
            await ExecuteAsync(connection, CreateMetricStagingTablesSql(number), cancellationToken);
            await CopyThroughputsAsync(connection, number, dataset.Throughputs, cancellationToken);
            await CopyTimelinesAsync(connection, number, dataset.Timelines, cancellationToken);
            // Indexes are built after the data is in, so COPY does not have to maintain them row
            // by row.
            await ExecuteAsync(connection, CreateIndexesSql(number), cancellationToken);
            // Counted before the swap, because afterwards the staging name no longer exists.
            var rowCount = await CountStagingRowsAsync(connection, number, cancellationToken);
            // Only this step runs in an explicit transaction. Every earlier statement touches load
            // or staging tables only, so a failure up to here leaves the visible tables as they
            // were.
            await SwapAsync(connection, number, cancellationToken);
            published = true;
            _logger.LogInformation("BiExport: опубликованы таблицы выгрузки {Number}, строк журнала {Rows}", number, rowCount);
            return rowCount;
        }
        finally
        {
            // Runs on success, failure and cancellation. On success only the load tables are
            // dropped; otherwise the partly built staging tables go too.
            await CleanupAsync(connection, number, dropStaging: !published);
        }
    }

    /// <summary>
    /// Drops the visible event log, throughput and timeline tables plus any load or staging
    /// leftovers in one transaction, so all of them go or none do. The lock timeout makes it fail
    /// rather than wait when another session holds a conflicting lock on one of them.
    /// </summary>
    public async Task DropAsync(long number, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(ConnectionString());
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            LockTimeoutSql() +
            $"DROP TABLE IF EXISTS {BiExportTables.Qualified(BiExportTables.EventLog(number))};\r\n" +
            $"DROP TABLE IF EXISTS {BiExportTables.Qualified(BiExportTables.Throughput(number))};\r\n" +
            $"DROP TABLE IF EXISTS {BiExportTables.Qualified(BiExportTables.Timelines(number))};" +
            DropLoadTablesSql(number) + DropStagingTablesSql(number), connection, transaction);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        _logger.LogInformation("BiExport: удалены таблицы выгрузки {Number}", number);
    }

    /// <summary>
    /// Prefers ConnectionStrings:PSDatabase, falls back to DatabaseSettings:ConnectionString, and
    /// throws InvalidOperationException when neither is set. It is read again on every publish or
    /// drop.
    /// </summary>
    private string ConnectionString() =>
        _configuration.GetConnectionString("PSDatabase") ??
        _configuration["DatabaseSettings:ConnectionString"] ??
        throw new InvalidOperationException("WelveLia database connection string is not set ('ConnectionStrings:PSDatabase' or 'DatabaseSettings:ConnectionString')");

    /// <summary>
    /// For example, table "event_log" and number 42 give "&lt;schema&gt;.load_event_log_42". The
    /// number keeps load tables of different exports apart.
    /// </summary>
    private static string Load(string table, long number) =>
        $"{SchemaNames.BiExport}.load_{table}_{number}";

    /// <summary>
    /// Takes an already numbered table name from BiExportTables and adds the schema and suffix, so
    /// name X becomes "&lt;schema&gt;.X__staging".
    /// </summary>
    private static string Staging(string table) =>
        $"{SchemaNames.BiExport}.{table}{StagingSuffix}";

    /// <summary>
    /// IF EXISTS lets the same SQL serve as both the pre-publish reset and the cleanup, whether or
    /// not the tables exist.
    /// </summary>
    private static string DropLoadTablesSql(long number) =>
        $"DROP TABLE IF EXISTS {Load("event_log", number)};\r\n" +
        $"DROP TABLE IF EXISTS {Load("case_metrics", number)};\r\n" +
        $"DROP TABLE IF EXISTS {Load("status_metrics", number)};\r\n" +
        $"DROP TABLE IF EXISTS {Load("transition_metrics", number)};";

    private static string DropStagingTablesSql(long number) =>
        $"DROP TABLE IF EXISTS {Staging(BiExportTables.EventLog(number))};\r\n" +
        $"DROP TABLE IF EXISTS {Staging(BiExportTables.Throughput(number))};\r\n" +
        $"DROP TABLE IF EXISTS {Staging(BiExportTables.Timelines(number))};";

    /// <summary>
    /// UNLOGGED tables skip the write-ahead log, and their contents do not survive a crash; these
    /// tables exist only for one publish. Column lists here must match the COPY column lists in the
    /// Copy methods.
    /// </summary>
    private static string CreateLoadTablesSql(long number) =>
        $"CREATE UNLOGGED TABLE {Load("event_log", number)} (\r\n" + "    \"Id\" bigint NOT NULL, \"CaseId\" text, \"StatusName\" text, \"ChildStatusName\" text,\r\n" + "    \"DateFrom\" timestamp with time zone, \"DateTo\" timestamp with time zone, \"Duration\" bigint NOT NULL,\r\n" + "    \"ProcessProjectId\" bigint NOT NULL, \"Attributes\" jsonb);\r\n" +
        $"CREATE UNLOGGED TABLE {Load("case_metrics", number)} (\r\n" + "    \"CaseId\" text, \"IsAlgorithmicPath\" boolean, \"IsOptimalPath\" boolean, \"TimelineId\" uuid,\r\n" + "    \"ProcessProjectId\" bigint NOT NULL);\r\n" +
        $"CREATE UNLOGGED TABLE {Load("status_metrics", number)} (\r\n" + "    \"StatusName\" text, \"ReachCaseCount\" integer NOT NULL, \"UnreachCaseCount\" integer NOT NULL,\r\n" + "    \"ReachTransitionCount\" integer NOT NULL, \"UnreachTransitionCount\" integer NOT NULL,\r\n" + "    \"ProcessProjectId\" bigint NOT NULL);\r\n" +
        $"CREATE UNLOGGED TABLE {Load("transition_metrics", number)} (\r\n" + "    \"EventLogId\" bigint NOT NULL, \"Period\" text, \"PeriodMinInSeconds\" bigint NOT NULL,\r\n" + "    \"PeriodMaxInSeconds\" bigint NOT NULL, \"IsCycle\" boolean NOT NULL);";

    /// <summary>
    /// Builds the CREATE TABLE AS that produces the staging event log. Each event row is LEFT
    /// JOINed to its case, status and transition metrics, so events without metrics are kept with
    /// NULL metric columns. A metrics key that appears twice repeats the event row and raises the
    /// count PublishAsync returns. The transition join uses only the event Id, because transition
    /// metrics have no ProcessProjectId column.
    /// </summary>
    private static string BuildEventLogStagingSql(long number, IReadOnlyList<string> attributeOrder)
    {
        // Turns each attribute position into one column. For attributeOrder ["Region", "Owner"] it
        // emits el."Attributes"->>'0' AS the quoted Alias("Region", 1), then ->>'1' for
        // Alias("Owner", 2). The keys match those written by AttributesJson, and a missing key
        // reads as NULL. Each entry ends with ", " so the metric columns continue the list.
        var attributeProjection = string.Concat(attributeOrder
            .Select((name, index) => $"el.\"Attributes\"->>'{index.ToString(CultureInfo.InvariantCulture)}' AS {QuoteIdentifier(BiExportAttributeColumn.Alias(name, index + 1))}, "));
        // The calendar columns all come from DateFrom, a timestamptz, so year, month and date
        // follow the session time zone. TMMon gives a month abbreviation in the server's lc_time
        // locale. The CASE maps the month number to a Russian month name, for example 3 to 'Март'.
        return $"CREATE TABLE {Staging(BiExportTables.EventLog(number))} AS\r\n" + "SELECT\r\n" +
            $"    el.\"Id\", el.\"CaseId\", el.\"StatusName\", el.\"ChildStatusName\", el.\"DateFrom\", el.\"DateTo\", el.\"Duration\", {attributeProjection}\r\n" +
            $"    cm.\"IsAlgorithmicPath\", cm.\"IsOptimalPath\", cm.\"TimelineId\",\r\n" +
            $"    sm.\"ReachCaseCount\", sm.\"UnreachCaseCount\", sm.\"ReachTransitionCount\", sm.\"UnreachTransitionCount\",\r\n" +
            $"    tm.\"Period\", tm.\"PeriodMinInSeconds\", tm.\"PeriodMaxInSeconds\", tm.\"IsCycle\",\r\n" + "    el.\"ProcessProjectId\",\r\n" +
            "    EXTRACT(year from (\"DateFrom\")) as \"Год\",\r\n" + "    to_char(\"DateFrom\", 'TMMon-YYYY') as \"Мес_Год\",\r\n" + "    TO_CHAR(\"DateFrom\", 'MM')::numeric AS \"Ном_Мес\",\r\n" + "    TO_CHAR(\"DateFrom\"::date,'YYYYMM') AS \"Год_Мес\",\r\n" + "    \"DateFrom\"::date  as \"Дата\",\r\n" + "    case EXTRACT(month from (\"DateFrom\")) WHEN 1 then 'Январь'\r\n" + "                        WHEN 2 then 'Февраль'\r\n" + "                        WHEN 3 then 'Март'\r\n" + "                        WHEN 4 then 'Апрель'\r\n" + "                        WHEN 5 then 'Май'\r\n" + "                        WHEN 6 then 'Июнь'\r\n" + "                        WHEN 7 then 'Июль'\r\n" + "                        WHEN 8 then 'Август'\r\n" + "                        WHEN 9 then 'Сентябрь'\r\n" + "                        WHEN 10 then 'Октябрь'\r\n" + "                        WHEN 11 then 'Ноябрь'\r\n" + "                        WHEN 12 then 'Декабрь'\r\n" + "        END as \"Месяц\"\r\n" +
            $"FROM {Load("event_log", number)} el\r\n" +
            $"LEFT JOIN {Load("case_metrics", number)} cm ON (el.\"CaseId\" = cm.\"CaseId\" AND el.\"ProcessProjectId\" = cm.\"ProcessProjectId\")\r\n" +
            $"LEFT JOIN {Load("status_metrics", number)} sm ON (el.\"StatusName\" = sm.\"StatusName\" AND el.\"ProcessProjectId\" = sm.\"ProcessProjectId\")\r\n" +
            $"LEFT JOIN {Load("transition_metrics", number)} tm ON (el.\"Id\" = tm.\"EventLogId\");";
    }

    /// <summary>
    /// Regular logged tables, unlike the load tables, because after the rename they become the
    /// visible tables.
    /// </summary>
    private static string CreateMetricStagingTablesSql(long number) =>
        $"CREATE TABLE {Staging(BiExportTables.Throughput(number))} (\r\n" + "    \"Id\" uuid NOT NULL, \"Average\" double precision NOT NULL, \"EndPeriodDate\" timestamp with time zone NOT NULL,\r\n" + "    \"Median\" double precision NOT NULL, \"PeriodCount\" integer NOT NULL, \"ProcessProjectId\" bigint NOT NULL,\r\n" + "    \"StartPeriodDate\" timestamp with time zone NOT NULL, \"StatusName\" text);\r\n" +
        $"CREATE TABLE {Staging(BiExportTables.Timelines(number))} (\r\n" + "    \"Id\" uuid NOT NULL, \"NumberLine\" integer NOT NULL, \"Path\" text, \"ProcessProjectId\" bigint NOT NULL,\r\n" + "    \"TotalCaseCount\" integer NOT NULL, \"TotalCaseProcent\" double precision NOT NULL);";

    private static string CreateIndexesSql(long number)
    {
        // Index names are unique per schema, and renaming a table keeps its index names. The
        // visible table from the previous publish still holds its indexes at this point, so fixed
        // names would collide. A random 8-hex-character suffix avoids that.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var stagingTable = Staging(BiExportTables.EventLog(number));
        return $"CREATE INDEX \"ix_pmd_{number}_{suffix}_case_id\" ON {stagingTable} USING btree (\"CaseId\");\r\n" +
            $"CREATE INDEX \"ix_pmd_{number}_{suffix}_date_from\" ON {stagingTable} USING btree (\"DateFrom\");";
    }

    private static async Task<long> CountStagingRowsAsync(NpgsqlConnection connection, long number, CancellationToken cancellationToken)
    {
        // Counts the joined staging rows, not the events copied in, so join fan-out is included.
        await using var command = new NpgsqlCommand("SELECT count(*) FROM " + Staging(BiExportTables.EventLog(number)), connection);
        var count = await command.ExecuteScalarAsync(cancellationToken);
        // count(*) returns bigint, which unboxes to long. The 0 fallback covers a null scalar.
        return (long?)count ?? 0;
    }

    /// <summary>
    /// SET LOCAL only lasts until the current transaction ends, so this text must be sent inside
    /// the transaction it should limit. A setting of 5 gives lock_timeout = '5s'.
    /// </summary>
    private string LockTimeoutSql() =>
        $"SET LOCAL lock_timeout = '{_options.Value.PublishLockTimeoutSeconds.ToString(CultureInfo.InvariantCulture)}s';";

    /// <summary>
    /// For each of the three tables, drops the visible table and renames its staging table into its
    /// place, all in one transaction. Concurrent readers therefore see the whole old set or the
    /// whole new set. If a lock wait passes the timeout, the transaction rolls back, the old tables
    /// stay, and cleanup drops the staging tables because published is still false.
    /// </summary>
    private async Task SwapAsync(NpgsqlConnection connection, long number, CancellationToken cancellationToken)
    {
        // The rename target is the bare table name, as ALTER TABLE RENAME TO does not accept a
        // schema. The table stays in the BI export schema.
        var swap = string.Concat(new[]
        {
            BiExportTables.EventLog(number),
            BiExportTables.Throughput(number),
            BiExportTables.Timelines(number)
        }.Select(table => $"DROP TABLE IF EXISTS {BiExportTables.Qualified(table)};\r\nALTER TABLE {Staging(table)} RENAME TO {table};"));
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using (var command = new NpgsqlCommand(LockTimeoutSql() + swap, connection, transaction))
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Uses CancellationToken.None so a cancelled publish still removes its temporary tables.
    /// Npgsql and InvalidOperationException failures are only logged, so they do not replace the
    /// result or the original exception. Any leftovers are cleared by the next publish for the same
    /// number or by DropAsync.
    /// </summary>
    private async Task CleanupAsync(NpgsqlConnection connection, long number, bool dropStaging)
    {
        try
        {
            var sql = DropLoadTablesSql(number) + (dropStaging ? DropStagingTablesSql(number) : "");
            await ExecuteAsync(connection, sql, CancellationToken.None);
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "BiExport: не удалось убрать временные таблицы выгрузки {Number}", number);
        }
    }

    /// <summary>
    /// Binary COPY needs the values of each row written in exactly the order and number of the COPY
    /// column list, with matching types.
    /// </summary>
    private async Task CopyEventsAsync(NpgsqlConnection connection, long number, BiExportDataset dataset, CancellationToken cancellationToken)
    {
        await using var writer = await connection.BeginBinaryImportAsync(
            "COPY " + Load("event_log", number) + " (\"Id\", \"CaseId\", \"StatusName\", \"ChildStatusName\", \"DateFrom\", \"DateTo\", \"Duration\", \"ProcessProjectId\", \"Attributes\") FROM STDIN (FORMAT BINARY)", cancellationToken);
        foreach (var row in dataset.Events)
        {
            await writer.StartRowAsync(cancellationToken);
            await writer.WriteAsync(row.Id, NpgsqlDbType.Bigint, cancellationToken);
            await writer.WriteAsync(row.CaseId, NpgsqlDbType.Text, cancellationToken);
            await writer.WriteAsync(row.StatusName, NpgsqlDbType.Text, cancellationToken);
            // ChildStatusName may be null, so it goes through WriteNullableAsync, which writes an
            // explicit NULL.
            await WriteNullableAsync(writer, row.ChildStatusName, NpgsqlDbType.Text, cancellationToken);
            // Dates are normalised to UTC kind before being written as timestamptz.
            await writer.WriteAsync(AsUtc(row.DateFrom), NpgsqlDbType.TimestampTz, cancellationToken);
            await writer.WriteAsync(AsUtc(row.DateTo), NpgsqlDbType.TimestampTz, cancellationToken);
            await writer.WriteAsync(row.Duration, NpgsqlDbType.Bigint, cancellationToken);
            // The export number is stored as ProcessProjectId. The staging joins match on it, and
            // all rows of one publish carry the same value.
            await writer.WriteAsync(number, NpgsqlDbType.Bigint, cancellationToken);
            // Attributes are stored as jsonb with position keys, or NULL when no attribute has a
            // value.
            await WriteNullableAsync(writer, AttributesJson(row.Attributes), NpgsqlDbType.Jsonb, cancellationToken);
        }
        // CompleteAsync finishes the COPY. Disposing the importer without it cancels the import,
        // so an exception in the loop leaves the table empty.
        await writer.CompleteAsync(cancellationToken);
    }

    private static async Task CopyCaseMetricsAsync(NpgsqlConnection connection, long number, IReadOnlyList<BiExportCaseMetric> metrics, CancellationToken cancellationToken)
    {
        await using var writer = await connection.BeginBinaryImportAsync(
            "COPY " + Load("case_metrics", number) + " (\"CaseId\", \"IsAlgorithmicPath\", \"IsOptimalPath\", \"TimelineId\", \"ProcessProjectId\") FROM STDIN (FORMAT BINARY)", cancellationToken);
        foreach (var metric in metrics)
        {
            await writer.StartRowAsync(cancellationToken);
            await writer.WriteAsync(metric.CaseId, NpgsqlDbType.Text, cancellationToken);
            await writer.WriteAsync(metric.IsAlgorithmicPath, NpgsqlDbType.Boolean, cancellationToken);
            await writer.WriteAsync(metric.IsOptimalPath, NpgsqlDbType.Boolean, cancellationToken);
            // TimelineId is written as a uuid, so case rows can be related to rows of the
            // timelines table.
            await writer.WriteAsync(metric.TimelineId, NpgsqlDbType.Uuid, cancellationToken);
            await writer.WriteAsync(number, NpgsqlDbType.Bigint, cancellationToken);
        }
        await writer.CompleteAsync(cancellationToken);
    }

    private static async Task CopyStatusMetricsAsync(NpgsqlConnection connection, long number, IReadOnlyList<BiExportStatusMetric> metrics, CancellationToken cancellationToken)
    {
        await using var writer = await connection.BeginBinaryImportAsync(
            "COPY " + Load("status_metrics", number) + " (\"StatusName\", \"ReachCaseCount\", \"UnreachCaseCount\", \"ReachTransitionCount\", \"UnreachTransitionCount\", \"ProcessProjectId\") FROM STDIN (FORMAT BINARY)", cancellationToken);
        foreach (var metric in metrics)
        {
            await writer.StartRowAsync(cancellationToken);
            await writer.WriteAsync(metric.StatusName, NpgsqlDbType.Text, cancellationToken);
            await writer.WriteAsync(metric.ReachCaseCount, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(metric.UnreachCaseCount, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(metric.ReachTransitionCount, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(metric.UnreachTransitionCount, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(number, NpgsqlDbType.Bigint, cancellationToken);
        }
        await writer.CompleteAsync(cancellationToken);
    }

    private static async Task CopyTransitionMetricsAsync(NpgsqlConnection connection, long number, IReadOnlyList<BiExportTransitionMetric> metrics, CancellationToken cancellationToken)
    {
        await using var writer = await connection.BeginBinaryImportAsync(
            "COPY " + Load("transition_metrics", number) + " (\"EventLogId\", \"Period\", \"PeriodMinInSeconds\", \"PeriodMaxInSeconds\", \"IsCycle\") FROM STDIN (FORMAT BINARY)", cancellationToken);
        foreach (var metric in metrics)
        {
            await writer.StartRowAsync(cancellationToken);
            // Transition rows have no ProcessProjectId, so they join to events by EventLogId
            // alone.
            await writer.WriteAsync(metric.EventLogId, NpgsqlDbType.Bigint, cancellationToken);
            await writer.WriteAsync(metric.Period, NpgsqlDbType.Text, cancellationToken);
            await writer.WriteAsync(metric.PeriodMinInSeconds, NpgsqlDbType.Bigint, cancellationToken);
            await writer.WriteAsync(metric.PeriodMaxInSeconds, NpgsqlDbType.Bigint, cancellationToken);
            await writer.WriteAsync(metric.IsCycle, NpgsqlDbType.Boolean, cancellationToken);
        }
        await writer.CompleteAsync(cancellationToken);
    }

    private static async Task CopyThroughputsAsync(NpgsqlConnection connection, long number, IReadOnlyList<BiExportThroughput> throughputs, CancellationToken cancellationToken)
    {
        await using var writer = await connection.BeginBinaryImportAsync(
            "COPY " + Staging(BiExportTables.Throughput(number)) + " (\"Id\", \"Average\", \"EndPeriodDate\", \"Median\", \"PeriodCount\", \"ProcessProjectId\", \"StartPeriodDate\", \"StatusName\") FROM STDIN (FORMAT BINARY)", cancellationToken);
        foreach (var throughput in throughputs)
        {
            await writer.StartRowAsync(cancellationToken);
            // Throughput rows get a fresh Guid on each publish, so their Ids change from one
            // publish to the next.
            await writer.WriteAsync(Guid.NewGuid(), NpgsqlDbType.Uuid, cancellationToken);
            await writer.WriteAsync(throughput.Average, NpgsqlDbType.Double, cancellationToken);
            await writer.WriteAsync(AsUtc(throughput.EndPeriodDate), NpgsqlDbType.TimestampTz, cancellationToken);
            await writer.WriteAsync(throughput.Median, NpgsqlDbType.Double, cancellationToken);
            await writer.WriteAsync(throughput.PeriodCount, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(number, NpgsqlDbType.Bigint, cancellationToken);
            await writer.WriteAsync(AsUtc(throughput.StartPeriodDate), NpgsqlDbType.TimestampTz, cancellationToken);
            await writer.WriteAsync(throughput.StatusName, NpgsqlDbType.Text, cancellationToken);
        }
        await writer.CompleteAsync(cancellationToken);
    }

    private static async Task CopyTimelinesAsync(NpgsqlConnection connection, long number, IReadOnlyList<BiExportTimeline> timelines, CancellationToken cancellationToken)
    {
        await using var writer = await connection.BeginBinaryImportAsync(
            "COPY " + Staging(BiExportTables.Timelines(number)) + " (\"Id\", \"NumberLine\", \"Path\", \"ProcessProjectId\", \"TotalCaseCount\", \"TotalCaseProcent\") FROM STDIN (FORMAT BINARY)", cancellationToken);
        foreach (var timeline in timelines)
        {
            await writer.StartRowAsync(cancellationToken);
            await writer.WriteAsync(timeline.Id, NpgsqlDbType.Uuid, cancellationToken);
            await writer.WriteAsync(timeline.NumberLine, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(timeline.Path, NpgsqlDbType.Text, cancellationToken);
            await writer.WriteAsync(number, NpgsqlDbType.Bigint, cancellationToken);
            await writer.WriteAsync(timeline.TotalCaseCount, NpgsqlDbType.Integer, cancellationToken);
            await writer.WriteAsync(timeline.TotalCaseProcent, NpgsqlDbType.Double, cancellationToken);
        }
        await writer.CompleteAsync(cancellationToken);
    }

    /// <summary>
    /// Writes a SQL NULL for a null string; otherwise it writes the value with the given type.
    /// </summary>
    private static async Task WriteNullableAsync(NpgsqlBinaryImporter writer, string? value, NpgsqlDbType type, CancellationToken cancellationToken)
    {
        if (value is null)
        {
            await writer.WriteNullAsync(cancellationToken);
        }
        else
        {
            await writer.WriteAsync(value, type, cancellationToken);
        }
    }

    /// <summary>
    /// Keys each non-null attribute by its position. For example, ["A", null, "C"] gives
    /// {"0":"A","2":"C"}. An empty list or an all-null list gives null, which is stored as SQL
    /// NULL.
    /// </summary>
    private static string? AttributesJson(IReadOnlyList<string?> attributes)
    {
        var values = new Dictionary<string, string>();
        for (var index = 0; index < attributes.Count; index++)
        {
            if (attributes[index] is { } value)
            {
                values[index.ToString(CultureInfo.InvariantCulture)] = value;
            }
        }
        return values.Count == 0 ? null : JsonSerializer.Serialize(values);
    }

    /// <summary>
    /// Local values are converted to UTC. Unspecified values are relabelled as UTC without shifting
    /// the clock time, so they are taken to be UTC already.
    /// </summary>
    private static DateTime AsUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

    /// <summary>
    /// Wraps a name in double quotes and doubles any quote inside it, so a"b becomes "a""b". This
    /// keeps an attribute alias one identifier whatever characters it contains.
    /// </summary>
    private static string QuoteIdentifier(string identifier) =>
        "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Runs without an explicit transaction, so each call commits on its own.
    /// </summary>
    private static async Task ExecuteAsync(NpgsqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
