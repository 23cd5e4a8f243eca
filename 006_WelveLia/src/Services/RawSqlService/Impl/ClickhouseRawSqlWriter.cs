using System.Collections.Immutable;
using Dapper;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Npgsql;
using NpgsqlTypes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.RawSqlService.Impl;

/// <summary>
/// Writes task-recorder data. Activity samples and gray-record events go to ClickHouse, while task
/// records, metadata and other events go to PostgreSQL. Last-activity times are kept in the cache.
/// </summary>
public class ClickhouseRawSqlWriter : IRawSqlWriter
{
    private readonly DatabaseSettings _databaseSettings;
    private readonly ClickhouseConnectionFactory _clickhouseConnectionFactory;
    private readonly IDetectProcessNamesService _detectProcessNamesService;
    private readonly ILogger<ClickhouseRawSqlWriter> _logger;
    private readonly ICacheService _cacheService;
    private readonly IDateTimeProvider _dateTimeProvider;

    public ClickhouseRawSqlWriter(
        IOptions<DatabaseSettings> databaseSettings,
        ILogger<ClickhouseRawSqlWriter> logger,
        ClickhouseConnectionFactory clickhouseConnectionFactory,
        IDetectProcessNamesService detectProcessNamesService,
        ICacheService cacheService,
        IDateTimeProvider dateTimeProvider)
    {
        _logger = logger;
        _clickhouseConnectionFactory = clickhouseConnectionFactory;
        _detectProcessNamesService = detectProcessNamesService;
        _cacheService = cacheService;
        _dateTimeProvider = dateTimeProvider;

        _databaseSettings = databaseSettings.Value;
    }

    /// <summary>
    /// Вставляет записи активности пользователя тасармера в БД clickhouse. Заполнение связи с MonitorId активности. Установка последней активности для темных рекордеров.
    /// </summary>
    /// <param name="userActivities"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<long> InsertActivityEvents(IReadOnlyCollection<CreateUserActivityRequest> userActivities, CancellationToken ct = default)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();

        // BatchSize equals the input count, so all rows go out in one batch.
        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = "ActivityEvents",
            BatchSize = userActivities.Count
        };

        // A new data source is created and disposed on every call.
        await using var npgsqlDataSource = NpgsqlDataSource.Create(_databaseSettings.ConnectionString);
        await using var npgsqlConnection = await npgsqlDataSource.OpenConnectionAsync(ct);

        // Collected before remapping, so the last-activity cache below is keyed by each original
        // recorder Id, not by the monitor it is linked to.
        var recordersIds = userActivities.Select(x => x.TaskRecorderId).Distinct().ToArray();

        var linkedRecordersQuery = await npgsqlConnection.QueryAsync<(int TaskRecorderId, int LinkedToMonitorId)>(
            @"SELECT ""Id"", ""LinkedToMonitorId"" 
            FROM ""BusinessKit"".""TaskRecorders""
            WHERE ""Id"" = ANY(@RecordersIds) AND ""LinkedToMonitorId"" IS NOT NULL;",
        param: new { RecordersIds = recordersIds });

        if (linkedRecordersQuery.Any())
        {
            ImmutableDictionary<int, int> linkedRecorders = linkedRecordersQuery.ToImmutableDictionary(
                r => r.TaskRecorderId,
                r => r.LinkedToMonitorId);

            foreach (CreateUserActivityRequest activity in userActivities)
            {
                if (linkedRecorders.TryGetValue(activity.TaskRecorderId, out var linkedId))
                {
                    // The caller's request objects are changed in place, so the process-name
                    // detection below also sees the monitor Id instead of the original recorder
                    // Id.
                    activity.TaskRecorderId = linkedId;
                }
            }
        }

        // This projection is lazy. Guid.NewGuid and the caps run only when WriteToServerAsync
        // enumerates it. Only the upper bound of 255 is applied. A null CpuUsage or MemoryUsage is
        // written as 0, and the int cast drops any fraction, so 312.7 becomes 255 and 41.9 becomes
        // 41.
        var dtos = userActivities.Select(activity => new
        {
            Id = Guid.NewGuid(),

            activity.TaskRecorderId,
            activity.EventTime,
            activity.PreviousEventTime,
            activity.ProcessName,
            activity.ActiveWindow,

            ClickCount = activity.ClickCount > 255 ?
                255 : activity.ClickCount,

            KeystrokesCount = activity.KeystrokesCount > 255 ?
                255 : activity.KeystrokesCount,

            activity.Distance,
            activity.IsBrowser,

            CpuUsage = (int)activity.CpuUsage.GetValueOrDefault() > 255 ?
                255 : (int)activity.CpuUsage.GetValueOrDefault(),
            activity.ExecutablePath,

            MemoryUsage = (int)activity.MemoryUsage.GetValueOrDefault() > 255 ?
                255 : (int)activity.MemoryUsage.GetValueOrDefault(),
            activity.VersionApp
        });


        await bulkCopy.InitAsync(); // checks if the destination table is available and enumerates the destination columns

        // Load a part of the data from your data source. It can be `IDataReader` or progressively increasing list of `object[]`: 

        await bulkCopy.WriteToServerAsync(dtos
            .Select(x => new object[]
            {
                x.Id,
                x.TaskRecorderId,
                x.EventTime,
                x.PreviousEventTime,
                x.ProcessName,
                x.ActiveWindow,
                x.ClickCount,
                x.KeystrokesCount,
                x.Distance,
                x.IsBrowser,
                x.CpuUsage,
                x.ExecutablePath,
                x.MemoryUsage,
                x.VersionApp
            }), ct);

        foreach (var recorderId in recordersIds)
        {
            await _cacheService.SetAsync(
                CacheKeysHelper.LastActivityTickRecorderKey(recorderId),
                new RecorderLastWriteCacheEntry(recorderId, _dateTimeProvider.UtcNow),
                cancellationToken: ct);
        }

        // Detection failure is not passed to the caller, because the activity rows are already
        // written by this point.
        try
        {
            await _detectProcessNamesService.ProcessActivityEventsBatchAsync(userActivities, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to process process-name detection batch. Activity events are already written.");
        }

        // Returns the number of ActivityEvents rows sent, not the number of remapped activities.
        return bulkCopy.RowsWritten;
    }

    /// <summary>
    /// Сохраняет записи в БД если рекордер темный. Если Предоставленный рекордер не является основным, то связанный UserTaskRecord также будет сохранен.
    /// Если это основной рекордер, то UserEvents привязанные к UserTaskRecord только сохраняються, т.к. UserTaskRecords сохраняеться для связанных рекордеров.
    /// </summary>
    /// <param name="taskRecords"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task InsertTaskRecords(IReadOnlyCollection<CreateUserTaskRecordRequest> taskRecords, CancellationToken ct = default)
    {
        await using var npgsqlDataSource = NpgsqlDataSource.Create(_databaseSettings.ConnectionString);
        await using var npgsqlConnection = await npgsqlDataSource.OpenConnectionAsync(ct);
        var userEventsForRecorders = new List<UserEventRequest>();
        var userEventsForLinkedRecorders = new List<UserEventRequest>();

        // Each record gets its own transaction. A failure rolls back only that record and is
        // logged.
        foreach (var record in taskRecords)
        {
            await using var npgsqlTransaction = await npgsqlConnection.BeginTransactionAsync(ct);

            int? taskRecordId = null;
            int? metadataId = null;
            // A record without a series Id goes down the gray-record path. The same flag sets
            // IsGrayRecord on insert and sends its events to ClickHouse rather than PostgreSQL.
            var userEventForLinkedRecorder = record.TaskRecordSeriesId.HasValue is false;
            try
            {
                if (userEventForLinkedRecorder)
                {
                    // First throws if RecordMetadata is empty. The catch below then rolls back
                    // this record and the loop moves on to the next one.
                    int? recorderId = record.RecordMetadata.First().RecorderId;

                    if (recorderId is null)
                    {
                        // Leaving here disposes the transaction without a commit, so nothing is
                        // saved for this record.
                        continue;
                    }

                    // True when this recorder is linked to a monitor, or when other recorders are
                    // linked to it.
                    var linkedToMainRecorderIsExist = await npgsqlConnection.ExecuteScalarAsync<bool>(
                        @"SELECT EXISTS(
                                SELECT 1
                                FROM ""BusinessKit"".""TaskRecorders""
                                WHERE (""Id"" = @RecorderId AND ""LinkedToMonitorId"" IS NOT NULL)
                                OR ""LinkedToMonitorId"" = @RecorderId
                            );",
                        new { RecorderId = recorderId },
                        transaction: npgsqlTransaction);

                    if (linkedToMainRecorderIsExist)
                    {
                        // Takes the monitor as the parent, or the recorder itself if it is not
                        // linked, plus every recorder linked to that parent. It then reuses any
                        // gray record ending on the same day as this record whose metadata belongs
                        // to one of them. For example, with recorders 7 and 9 both linked to
                        // monitor 3, data from 3, 7 and 9 on the same day lands in one gray
                        // record.
                        int? monitorOrLinkedRecorderId = await npgsqlConnection.ExecuteScalarAsync<int?>(
                        @"WITH ParentIds AS (
                            SELECT COALESCE(""LinkedToMonitorId"", ""Id"") AS ParentId
                            FROM ""BusinessKit"".""TaskRecorders""
                            WHERE ""Id"" = @RecorderId
                            LIMIT 1
                        ),
                        LinkedIds AS (
                            SELECT ""Id""
                            FROM ""BusinessKit"".""TaskRecorders""
                            WHERE ""Id"" = (SELECT ParentId FROM ParentIds) OR ""LinkedToMonitorId"" = (SELECT ParentId FROM ParentIds)
                        )
                        SELECT TR.""Id"" FROM ""BusinessKit"".""UserTaskRecords"" TR
                        JOIN ""BusinessKit"".""MatadataEvents"" ME on TR.""Id"" = ME.""UserTaskRecordId""
                        WHERE TR.""IsGrayRecord"" = TRUE
                            AND date(""EndTime"") = date(@RecordDate)
                            AND ME.""RecorderId"" IN (SELECT ""Id"" FROM LinkedIds)
                        LIMIT 1;",
                        new
                        {
                            RecordDate = record.EndTime.SpecifyUtcKind(),
                            RecorderId = recorderId
                        },
                        transaction: npgsqlTransaction);

                        if (monitorOrLinkedRecorderId.HasValue)
                        {
                            taskRecordId = monitorOrLinkedRecorderId.Value;
                        }
                    }
                    else
                    {
                        // This recorder has no links, so only its own gray record for the same day
                        // is reused.
                        int? taskRecordIdQuery = await npgsqlConnection.ExecuteScalarAsync<int?>(
                        @"SELECT TR.""Id"" FROM ""BusinessKit"".""UserTaskRecords"" TR
                        JOIN ""BusinessKit"".""MatadataEvents"" ME on TR.""Id"" = ME.""UserTaskRecordId""
                        WHERE ""IsGrayRecord"" = TRUE
                        AND date(""EndTime"") = date(@RecordDate)
                        AND ME.""RecorderId"" = @RecorderId
                        LIMIT 1;",
                        new
                        {
                            RecordDate = record.EndTime.SpecifyUtcKind(),
                            RecorderId = recorderId
                        },
                        transaction: npgsqlTransaction);

                        if (taskRecordIdQuery.HasValue)
                        {
                            taskRecordId = taskRecordIdQuery.Value;
                        }
                    }
                }

                // Runs after the gray-record lookup, so a match on SynchronisationId replaces the
                // Id found there.
                if (record.SynchronisationId is not null)
                {
                    int? taskRecordIdQuery = await npgsqlConnection.ExecuteScalarAsync<int?>(@"SELECT ""Id"" FROM ""BusinessKit"".""UserTaskRecords""
                    WHERE ""SynchronisationId"" = @SyncId;",
                    new { SyncId = record.SynchronisationId!.Value },
                    transaction: npgsqlTransaction);

                    if (taskRecordIdQuery.HasValue)
                    {
                        taskRecordId = taskRecordIdQuery.Value;
                    }
                }

                // Vstavlyaet UserTaskRecord, если он ранее не был вставлен
                if (taskRecordId.HasValue is false)
                {
                    // A null Id throws, which rolls back this record's transaction.
                    taskRecordId = await npgsqlConnection.ExecuteScalarAsync<int?>(
                            @"INSERT INTO ""BusinessKit"".""UserTaskRecords"" (""TaskRecordSeriesId"", ""IsGrayRecord"", ""IsEnrich"", ""StartTime"", ""EndTime"", ""SynchronisationId"")
                            VALUES (@TaskRecordSeriesId, @IsGrayRecord, @IsEnrich, @StartTime, @EndTime, @SynchronisationId) 
                            RETURNING ""Id""; ",
                        new
                        {
                            record.TaskRecordSeriesId,
                            IsGrayRecord = userEventForLinkedRecorder,
                            IsEnrich = false,
                            StartTime = record.StartTime.SpecifyUtcKind(),
                            EndTime = record.EndTime.SpecifyUtcKind(),
                            record.SynchronisationId
                        },
                        transaction: npgsqlTransaction)
                        ?? throw new NpgsqlException("Insert taskRecord not returning id.");
                }
                else
                {
                    // A reused record only has its EndTime moved. StartTime keeps the value from
                    // the first insert.
                    await npgsqlConnection.ExecuteAsync(
                        @"UPDATE ""BusinessKit"".""UserTaskRecords"" SET ""EndTime"" = @EndTime
                        WHERE ""Id"" = @Id;",
                        new
                        {
                            EndTime = record.EndTime.SpecifyUtcKind(), // record.EndTime, PostgreSQL не понимает kind = Unspecified
                            Id = taskRecordId
                        },
                        transaction: npgsqlTransaction);
                }

                //Insert metadata, if metadata is not exist
                var metadata = record.RecordMetadata.First();
                // Metadata is matched on every field and on the task record. A change in any
                // field, such as screen size or recorder version, adds a new row. In SQL a NULL
                // never equals anything, so metadata with a null field is inserted again on every
                // call. Only the first metadata item is stored.
                metadataId = await npgsqlConnection.ExecuteScalarAsync<int?>(
                    @"SELECT ""Id"" FROM ""BusinessKit"".""MatadataEvents""
                    WHERE ""RecorderId"" = @RecorderId
                    AND ""ScreenWidth"" = @ScreenWidth
                    AND ""ScreenHeight"" = @ScreenHeight
                    AND ""OsVersion"" = @OsVersion
                    AND ""RecorderVersion"" = @RecorderVersion
                    AND ""UserName"" = @UserName
                    AND ""MachineName"" = @MachineName
                    AND ""UserTaskRecordId"" = @UserTaskRecordId
                    LIMIT 1;",
                    new
                    {
                        metadata.RecorderId,
                        metadata.ScreenWidth,
                        metadata.ScreenHeight,
                        metadata.OsVersion,
                        metadata.RecorderVersion,
                        metadata.UserName,
                        metadata.MachineName,
                        UserTaskRecordId = taskRecordId
                    },
                    transaction: npgsqlTransaction);

                if (metadataId.HasValue is false)
                {
                    metadataId = await npgsqlConnection.ExecuteScalarAsync<int?>(
                        @"INSERT INTO ""BusinessKit"".""MatadataEvents"" (""EventTime"", ""UserName"", ""MachineName"", ""Guid"", ""OsVersion"", ""ScreenHeight"", ""ScreenWidth"", ""RecorderVersion"", ""RecorderId"", ""NetworkIps"", ""UserTaskRecordId"") 
                          VALUES (@EventTime, @UserName, @MachineName, @Guid, @OsVersion, @ScreenHeight, @ScreenWidth, @RecorderVersion, @RecorderId, @NetworkIps, @UserTaskRecordId)
                          RETURNING ""Id"";",
                        new
                        {
                            EventTime = metadata.EventTime,
                            metadata.UserName,
                            metadata.MachineName,
                            metadata.Guid,
                            metadata.OsVersion,
                            metadata.ScreenHeight,
                            metadata.ScreenWidth,
                            metadata.RecorderVersion,
                            metadata.RecorderId,
                            metadata.NetworkIps,
                            UserTaskRecordId = taskRecordId
                        },
                        transaction: npgsqlTransaction
                        ) ?? throw new NpgsqlException("Insert metadata did not return an ID.");
                }

                //Set Id metadata and TaskRecordId to userEvents
                foreach (var userEvent in record.UserEvents)
                {
                    userEvent.UserTaskRecordId = taskRecordId.Value;
                    userEvent.MetadataId = metadataId.Value;

                    if (userEventForLinkedRecorder)
                    {
                        userEventsForLinkedRecorders.Add(userEvent);
                    }
                    else
                    {
                        userEventsForRecorders.Add(userEvent);
                    }
                }

                // The cache is written only after the commit, so last-activity times point only at
                // stored records.
                await npgsqlTransaction.CommitAsync(ct);// Если TaskRecord и events сохранены, то сохраняем транзакцию

                foreach (var metadataItem in record.RecordMetadata)
                {
                    if (metadataItem.RecorderId is null)
                    {
                        continue;
                    }

                    // This entry stores the metadata item's Id, while the activity path stores the
                    // recorder Id.
                    await _cacheService.SetAsync(
                        CacheKeysHelper.LastActivityDarkRecorderKey(metadataItem.RecorderId.Value),
                        new RecorderLastWriteCacheEntry(metadataItem.Id, _dateTimeProvider.UtcNow),
                        cancellationToken: ct);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while inserting TaskRecord. Rollback transaction.");
                await npgsqlTransaction.RollbackAsync(ct);
            }
        }

        // Сохраняем UserEvents в конце цикла после всех записей taskRecords
        // Разделяем глобельные сабрекорды от связанных рекордеров 
        try
        {
            // Events are written once, after all records, outside the per-record transactions. A
            // failure in the COPY also skips the ClickHouse write, because both steps share this
            // try. The error is logged and not rethrown.
            if (userEventsForRecorders.Count > 0)
            {
                // Each row's write calls must follow the column list in the COPY command, one call
                // per column and in the same order.
                await using var npgsqlBinaryImport = await npgsqlConnection.BeginBinaryImportAsync(@"COPY ""BusinessKit"".""UserEvents"" (""EventType"", ""EventTime"", ""ProcessName"", ""WindowTitle"", ""ControlType"", ""ControlContent"", ""ScreenshotId"", ""AdditionalInfo"", ""XPath"", ""X"", ""Y"", ""MetadataId"", ""UserTaskRecordId"") FROM STDIN (FORMAT BINARY)", ct);

                foreach (var userEvent in userEventsForRecorders)
                {
                    await npgsqlBinaryImport.StartRowAsync(ct);
                    // The enum is written as its integer value.
                    await npgsqlBinaryImport.WriteAsync((int)userEvent.EventType, NpgsqlDbType.Integer, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.EventTime, NpgsqlDbType.TimestampTz, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.ProcessName, NpgsqlDbType.Text, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.WindowTitle, NpgsqlDbType.Text, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.ControlType, NpgsqlDbType.Text, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.ControlContent, NpgsqlDbType.Text, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.ScreenshotId, NpgsqlDbType.Uuid, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.AdditionalInfo, NpgsqlDbType.Jsonb, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.XPath, NpgsqlDbType.Text, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.X ?? 0, NpgsqlDbType.Integer, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.Y ?? 0, NpgsqlDbType.Integer, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.MetadataId, NpgsqlDbType.Integer, ct);
                    await npgsqlBinaryImport.WriteAsync(userEvent.UserTaskRecordId, NpgsqlDbType.Integer, ct);
                }

                // Without CompleteAsync, disposing the importer cancels the COPY and no rows are
                // kept.
                await npgsqlBinaryImport.CompleteAsync(ct);
            }

            // Gray-record events go to ClickHouse, while their task record and metadata rows stay
            // in PostgreSQL.
            if (userEventsForLinkedRecorders.Count > 0)
            {
                await using var clickhouseConnection = _clickhouseConnectionFactory.CreateConnection();

                using var clickhouseBulkCopy = new ClickHouseBulkCopy(clickhouseConnection)
                {
                    DestinationTableName = "UserEvents",
                    BatchSize = userEventsForLinkedRecorders.Count
                };

                // Matched by position to the ClickHouse UserEvents columns. ScreenshotId and
                // AdditionalInfo are not sent to this table.
                var dtos = userEventsForLinkedRecorders.Select(userEvent => new object[]{
                    userEvent.EventType,
                    userEvent.EventTime,
                    userEvent.ProcessName,
                    userEvent.WindowTitle,
                    userEvent.ControlType,
                    userEvent.ControlContent,
                    userEvent.XPath,
                    userEvent.X ?? 0,
                    userEvent.Y ?? 0,
                    userEvent.MetadataId,
                    userEvent.UserTaskRecordId
                });

                await clickhouseBulkCopy.InitAsync(); // checks if the destination table is available and enumerates the destination columns

                // Load a part of the data from your data source. It can be `IDataReader` or progressively increasing list of `object[]`: 

                await clickhouseBulkCopy.WriteToServerAsync(dtos, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while trying save user events");
        }
    }
}
