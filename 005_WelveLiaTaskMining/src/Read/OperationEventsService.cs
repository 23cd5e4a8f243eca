using System.Globalization;
using System.Runtime.CompilerServices;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Events;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

/// <summary>The recorded events behind one operation occurrence of the selected epoch.</summary>
public class OperationEventsService(TaskMiningDbContext context, ModelStore modelStore, IClickHouseConnectionProvider clickHouse)
{
    /// <summary>
    /// Null when the epoch has no such occurrence (operation local id, trace, occurrence index), or when the operation's
    /// department is not among the allowed ones (null: no policy).
    /// </summary>
    public async Task<OccurrenceEventsDto?> GetEventsAsync(int localId, int traceId, int occurrenceIndex, CancellationToken cancellationToken,
        IReadOnlySet<string>? allowedDepartments = null)
    {
        if (await modelStore.GetSelectedEpochRunIdAsync(cancellationToken) is not { } runId)
            return null;
        var trace = traceId.ToString(CultureInfo.InvariantCulture);
        var operations = context.Operations.Where(op => op.LocalId == localId);
        if (allowedDepartments is not null)
            operations = operations.Where(op => string.IsNullOrEmpty(op.Department)
                ? allowedDepartments.Contains("NO_DEPARTMENT")
                : allowedDepartments.Contains(op.Department));
        var occurrence = await context.TraceOperations
            .Where(row => row.RunId == runId && row.TraceId == trace && row.OccurrenceIndex == occurrenceIndex
                && operations.Any(op => op.Id == row.OperationId))
            .FirstOrDefaultAsync(cancellationToken);
        if (occurrence is null)
            return null;
        var events = new List<OccurrenceEventDto>();
        await foreach (var e in ReadEventsAsync(traceId, occurrence.StartTs, occurrence.EndTs, cancellationToken))
            events.Add(new OccurrenceEventDto(Iso(e.EventTime), e.EventType, e.ProcessName, e.WindowTitle, e.ControlType, e.ControlContent, e.XPath));
        return new OccurrenceEventsDto(traceId, Iso(occurrence.StartTs), Iso(occurrence.EndTs), events);
    }

    /// <summary>The trace's events from start to end (both inclusive), in time order.</summary>
    protected virtual async IAsyncEnumerable<RawEvent> ReadEventsAsync(int traceId, DateTime start, DateTime end,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = new ClickHouseConnection(clickHouse.ConnectionString);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EventType, EventTime, ProcessName, WindowTitle, ControlType, ControlContent, XPath, UserTaskRecordId
            FROM UserEvents
            WHERE UserTaskRecordId = {trace:Int64}
              AND EventTime >= toDateTime64({start:String}, 6, 'UTC') AND EventTime <= toDateTime64({end:String}, 6, 'UTC')
            ORDER BY EventTime
            """;
        command.AddParameter("trace", (long)traceId);
        command.AddParameter("start", start.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture));
        command.AddParameter("end", end.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var ordinals = RawEventOrdinals.Resolve(reader);
        while (await reader.ReadAsync(cancellationToken))
            yield return RawEventRecord.Read(reader, in ordinals);
    }

    private static string Iso(DateTime time) =>
        new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToString("o");
}
