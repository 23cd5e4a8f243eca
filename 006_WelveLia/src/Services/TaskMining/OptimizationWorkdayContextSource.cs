/*
 * Loads activity evidence per operation. Each request keeps only the windows whose recorder's
 * department matches its own and whose span is positive and at most one day. Those windows are
 * split by UTC day and queried from ClickHouse in batches, and the rows, grouped by occurrence id,
 * go to OptimizationActivityEvidenceBuilder. Recorder departments are read from the relational
 * database first, and one ClickHouse connection then serves every query in sequence.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using ClickHouse.Client.ADO;
using Dapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.TaskMining;

public sealed record OptimizationActivityRequest(
    int OperationId,
    string Department,
    int TotalOccurrences,
    IReadOnlyList<OptimizationActivityWindow> Windows);

public sealed record OptimizationActivityWindow(
    int Id,
    int RecorderId,
    DateTime Start,
    DateTime End);

public sealed class OptimizationWorkdayContextSource(
    PSDatabaseContext db,
    ClickhouseConnectionFactory connectionFactory) : IOptimizationWorkdayContextSource
{
    /// <summary>
    /// Caps how many day-split windows go into one query's JSON parameter; 120 split windows become
    /// three queries of 50, 50 and 20.
    /// </summary>
    const int WindowsPerQuery = 50;

    public async Task<IReadOnlyDictionary<int, OptimizationOperationActivity>> LoadAsync(
        IReadOnlyList<OptimizationActivityRequest> requests, CancellationToken cancellationToken)
    {
        // Gathers recorder ids across all requests so departments are fetched in one database
        // round trip.
        var recorderIds = requests
            .SelectMany(request => request.Windows)
            .Select(window => window.RecorderId)
            .Distinct()
            .ToArray();

        var recorders = await db.TaskRecorders.AsNoTracking()
            .Where(recorder => recorderIds.Contains(recorder.Id))
            .Select(recorder => new { recorder.Id, recorder.Department })
            .ToDictionaryAsync(recorder => recorder.Id,
                recorder => recorder.Department,
                cancellationToken);

        var filteredRequests = requests
            .Select(request => request with
            {
                Windows = request.Windows
                    .Where(window => recorders.TryGetValue(window.RecorderId, out var department)
                        && (string.IsNullOrEmpty(department) ? "NO_DEPARTMENT" : department) == request.Department
                        && window.End > window.Start
                        && window.End - window.Start <= TimeSpan.FromDays(1))
                    .ToArray()
            })
            .ToArray();

        var activities = new Dictionary<int, OptimizationOperationActivity>();

        await using var connection = connectionFactory.CreateConnection();

        foreach (var request in filteredRequests)
        {
            var rows = new List<OptimizationActivitySlice>();
            // Distinct uses record value equality, so identical windows are queried once; windows
            // are split by UTC day before batching.
            foreach (var chunk in request.Windows.Distinct().SelectMany(SplitByUtcDate).Chunk(WindowsPerQuery))
                rows.AddRange(await QueryWindowsAsync(connection, chunk, cancellationToken));

            var activity = OptimizationActivityEvidenceBuilder.Build(request, rows.ToLookup(row => row.OccurrenceId));
            // Operations for which the builder returns null get no entry in the result.
            if (activity is not null)
                activities[request.OperationId] = activity;
        }

        return activities;
    }

    private static Task<IEnumerable<OptimizationActivitySlice>> QueryWindowsAsync(IDbConnection connection,
        ActivityQueryWindow[] windows, CancellationToken cancellationToken) =>
        connection.QueryAsync<OptimizationActivitySlice>(new CommandDefinition(OptimizationActivityQueries.ForOccurrences,
            new { Windows = JsonSerializer.Serialize(windows) }, cancellationToken: cancellationToken));

    private static IEnumerable<ActivityQueryWindow> SplitByUtcDate(OptimizationActivityWindow window)
    {
        // The kind is relabelled as UTC without converting the clock value.
        var start = DateTime.SpecifyKind(window.Start, DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(window.End, DateTimeKind.Utc);
        // Yields one entry per UTC calendar day the window touches, each carrying the full start
        // and end; 22:00 to 02:00 next day yields two entries, while an end exactly at midnight
        // adds no extra day.
        for (var day = start.Date; day < end; day = day.AddDays(1))
            yield return new ActivityQueryWindow(
                window.Id,
                window.RecorderId,
                start.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                end.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private sealed record ActivityQueryWindow(
        int Id,
        int RecorderId,
        string Start,
        string End,
        string Day);
}

sealed class OptimizationActivitySlice
{
    public int OccurrenceId { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public bool IsActive { get; init; }
    public string App { get; init; } = string.Empty;
}
