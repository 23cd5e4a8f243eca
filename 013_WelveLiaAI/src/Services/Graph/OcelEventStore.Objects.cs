/*
 * Writes OCEL objects for a business process into the ClickHouse table ocel_objects along two
 * paths. UpsertObjectsAsync bulk-copies objects supplied by the caller.
 * MaterializeObjectsFromLinksAsync instead derives objects from one ingestion job's event-object
 * links in a server-side INSERT … SELECT, then counts them. Both methods first ensure the tables
 * exist, then open their own connection, which is disposed when the method ends.
 */
using System.Text.Json;
using ClickHouse.Client.Copy;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Services.Ocpm;

namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Хранилище OCEL-представления задачи загрузки в ClickHouse, плюс сборка OKPCM-аггрегата
/// из него.
/// </summary>
public sealed partial class OcelEventStore : IOcelEventStore, IOcpmAggregateReader
{
    /// <inheritdoc />
    public async Task UpsertObjectsAsync(
        IReadOnlyList<OcelObject> objects,
        CancellationToken cancellationToken)
    {
        // An empty list returns before the tables are checked or a connection is opened.
        if (objects.Count == 0)
            return;

        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        using var objectBulk = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = $"{connection.Database}.ocel_objects",
            BatchSize = 10_000
        };
        // Reads the destination table's column layout, which must be known before
        // WriteToServerAsync sends rows.
        await objectBulk.InitAsync();

        // The order of each row array must match the column order of ocel_objects, as listed in
        // the INSERT in MaterializeObjectsFromLinksAsync.
        await objectBulk.WriteToServerAsync(
            objects.Select(ocelObject => new object[]
            {
                ocelObject.BusinessProcessId,
                ocelObject.ObjectId,
                ocelObject.ObjectType,
                ocelObject.Attributes,
                ocelObject.CreatedAt,
                ocelObject.UpdatedAt
            }),
            cancellationToken);

        _logger.LogDebug(
            "OCEL: upsert {Count} объектов",
            objects.Count);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Записывает только связки <c>(object_id, object_type)</c> из <i>этого же</i> задания —
    /// выборкой из <c>ocel_event_objects</c>, без атрибутов.
    /// </remarks>
    public async Task<int> MaterializeObjectsFromLinksAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        CancellationToken cancellationToken)
    {
        await EnsureTablesOnceAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        await using (var insert = connection.CreateCommand())
        {
            // Each derived object gets an empty attributes map and two identical millisecond
            // now64(3) timestamps. DISTINCT collapses an object linked to several events of the
            // job into one row. Both business_process_id filters keep the join inside this
            // process.
            insert.CommandText = """
                INSERT INTO ocel_objects (business_process_id, object_id, object_type, attributes, created_at, updated_at)
                SELECT DISTINCT e.business_process_id, eo.object_id, eo.object_type,
                       CAST(map(), 'Map(String, String)'), now64(3), now64(3)
                FROM ocel_event_objects AS eo
                INNER JOIN ocel_events AS e ON e.event_id = eo.event_id
                WHERE e.business_process_id = {business_process_id:UUID}
                  AND e.ingestion_job_id = {ingestion_job_id:UUID}
                  AND eo.business_process_id = {business_process_id:UUID}
                """;
            AddParameter(insert, "business_process_id", businessProcessId);
            AddParameter(insert, "ingestion_job_id", ingestionJobId);
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }

        await using var countCommand = connection.CreateCommand();
        // Uses the same join and filters as the insert, so an object linked to three of the job's
        // events counts once. The count describes the job's links, not how many rows the insert
        // actually added.
        countCommand.CommandText = """
            SELECT uniqExact(eo.object_id, eo.object_type)
            FROM ocel_event_objects AS eo
            INNER JOIN ocel_events AS e ON e.event_id = eo.event_id
            WHERE e.business_process_id = {business_process_id:UUID}
              AND e.ingestion_job_id = {ingestion_job_id:UUID}
              AND eo.business_process_id = {business_process_id:UUID}
            """;
        AddParameter(countCommand, "business_process_id", businessProcessId);
        AddParameter(countCommand, "ingestion_job_id", ingestionJobId);
        // A null scalar becomes 0 before the ClickHouse integer result is converted to int.
        var materialized = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken) ?? 0);

        _logger.LogDebug(
            "OCEL: объекты задачи {JobId} выведены из связей — {Count}",
            ingestionJobId,
            materialized);
        return materialized;
    }
}
