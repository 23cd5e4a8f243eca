/*
 * Loads OCEL events and object relations into the ClickHouse tables ocel_events and
 * ocel_object_relations using bulk copy. Both methods follow the same sequence: return on an empty
 * list, make sure the tables exist, open a connection, map each item to an object array, stream
 * the arrays in batches of 10,000, then log the count.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Ocpm;

namespace WelveLia.AI.Services.Graph;

public sealed partial class OcelEventStore : IOcelEventStore, IOcpmAggregateReader
{
    public async Task BulkInsertEventsAsync(
        IReadOnlyList<OcelEvent> events,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns before the table check or any connection is opened.
        if (events.Count == 0) return;

        await EnsureTablesOnceAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        // The table name is qualified with the connection's database, and the order of ColumnNames
        // must match the order of values in each row array built below.
        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = $"{connection.Database}.ocel_events",
            BatchSize = 10_000,
            ColumnNames =
            [
                "business_process_id", "event_id", "timestamp", "activity",
                "source_system", "ingestion_job_id", "attribution_tier",
                "duration_seconds", "seq", "metadata", "processed_at", "end_timestamp",
            ],
        };

        // Runs before any rows are written, so the copy is set up for the named columns before
        // WriteToServerAsync.
        await bulkCopy.InitAsync();

        // Nullable fields map to DBNull.Value, and AttributionTier and Seq are cast to byte and
        // uint. For 25,000 events this lazy sequence is sent in batches of 10,000, 10,000 and
        // 5,000.
        var rows = events.Select(ocelEvent => new object[]
        {
            ocelEvent.BusinessProcessId,
            ocelEvent.EventId,
            ocelEvent.Timestamp,
            ocelEvent.Activity,
            ocelEvent.SourceSystem,
            (object?)ocelEvent.IngestionJobId ?? DBNull.Value,
            (byte)ocelEvent.AttributionTier,
            (object?)ocelEvent.DurationSeconds ?? DBNull.Value,
            (uint)ocelEvent.Seq,
            ocelEvent.Metadata,
            ocelEvent.ProcessedAt,
            (object?)ocelEvent.EndTimestamp ?? DBNull.Value,
        });

        // The row projection is only enumerated here, during the write.
        await bulkCopy.WriteToServerAsync(rows, cancellationToken);
        logger.LogDebug("OCEL: загружено {Count} событий", events.Count);
    }

    public async Task BulkInsertRelationsAsync(
        IReadOnlyList<OcelObjectRelation> relations,
        CancellationToken cancellationToken = default)
    {
        if (relations.Count == 0) return;

        await EnsureTablesOnceAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = $"{connection.Database}.ocel_object_relations",
            BatchSize = 10_000,
            ColumnNames =
            [
                "business_process_id", "source_id", "target_id",
                "source_type", "target_type", "relation_type",
                "valid_from", "valid_to", "ingestion_job_id",
            ],
        };

        await bulkCopy.InitAsync();

        // Only ValidTo and IngestionJobId can become DBNull.Value; every other column is passed as
        // it is.
        var rows = relations.Select(relation => new object[]
        {
            relation.BusinessProcessId,
            relation.SourceId,
            relation.TargetId,
            relation.SourceType,
            relation.TargetType,
            relation.RelationType,
            relation.ValidFrom,
            (object?)relation.ValidTo ?? DBNull.Value,
            (object?)relation.IngestionJobId ?? DBNull.Value,
        });

        await bulkCopy.WriteToServerAsync(rows, cancellationToken);
        // The logged count is the input count, not a figure returned by the server.
        logger.LogDebug("OCEL: загружено {Count} object relations", relations.Count);
    }
}
