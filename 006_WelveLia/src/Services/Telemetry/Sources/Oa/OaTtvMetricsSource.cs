/*
 * Builds a JSON report of time-to-value gaps. For each recorder id found in trace times, it
 * measures the time from that id's first ClickHouse event to its first marked operation and to its
 * first workday photo view. For each automation candidate, it measures the time from creation to
 * its first RPA export. LoadMetrics collects ids and timestamps from the task-mining, PS and
 * telemetry contexts and from ClickHouse into plain dictionaries. The static Build then pairs
 * them, formats each gap with ToIso8601Duration and returns the file that is serialized to the
 * destination stream. Build and ToIso8601Duration use no database, so they can run on prepared
 * data alone.
 */
using ClickHouse.Client.ADO;
using Dapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Oa.Schema;
using WelveLia.TaskMining.Persistence;
using System.Text.Json;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Telemetry.Sources.Oa;

internal sealed class OaTtvMetricsSource(
    TaskMiningDbContext taskMiningDbContext,
    PSDatabaseContext psDatabaseContext,
    TelemetryDbContext telemetryDbContext,
    ClickhouseConnectionFactory clickhouseConnectionFactory) : IAnalyticMetricsSource, IScopedService
{
    /// <summary>
    /// Output is indented, and property names are written in lower snake case, so FirstMarkupAt
    /// appears as first_markup_at.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Returns one row per value of the grouping column, paired with its earliest event time. The
    /// aliases match the FirstEventRow properties so that Dapper can map each column by name.
    /// </summary>
    private const string FirstDataEventsQuery = """
SELECT `Код пользователя` AS RecorderId,
       min(`время_события`) AS FirstEventAt
FROM bi_view
GROUP BY `Код пользователя`
""";

    public string Name => "oa_ttv_metrics";

    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        // These distinct non-null recorder ids define the rows of both the markup and frd
        // sections, in the order the database returns them.
        var personnelIds = await taskMiningDbContext.TraceTimes
            .AsNoTracking()
            .Where(trace => trace.RecorderId != null)
            .Select(trace => trace.RecorderId.Value)
            .Distinct()
            .ToListAsync(cancelToken);

        var firstDataEvents = await GetFirstDataEventsAsync(cancelToken);
        var (firstMarkupByPersonnelId, firstAnalysisByPersonnelId) =
            await GetFirstMilestonesAsync(taskMiningDbContext, personnelIds, telemetryDbContext, cancelToken);

        // Ordering by CreatedOn fixes the order of the robotization entries in the output.
        var candidates = await psDatabaseContext.AutomationCandidates
            .AsNoTracking()
            .OrderBy(candidate => candidate.CreatedOn)
            .ToListAsync(cancelToken);

        var firstExportsByCandidateId = new Dictionary<Guid, DateTime?>();
        var candidateIds = candidates.Select(candidate => candidate.Id).ToList();
        // With no candidates the telemetry query is skipped and the dictionary stays empty.
        if (candidateIds.Count > 0)
        {
            // Expects at most one RpaDasExported milestone per candidate, because
            // ToDictionaryAsync throws when a key repeats. A candidate with no such milestone is
            // left out here, so later it gets a null export time and a null duration.
            var firstExportsQuery = await telemetryDbContext.TtvMilestones
                .AsNoTracking()
                .Where(milestone => candidateIds.Contains(milestone.EntityId)
                                    && milestone.MilestoneType == TtvMilestoneType.RpaDasExported)
                .ToDictionaryAsync(milestone => milestone.EntityId, milestone => (DateTime?)milestone.OccurredAt, cancelToken);

            foreach (var (entityId, occurredAt) in firstExportsQuery)
                firstExportsByCandidateId[entityId] = occurredAt;
        }

        var file = Build(personnelIds, firstDataEvents, firstMarkupByPersonnelId, firstAnalysisByPersonnelId, candidates, firstExportsByCandidateId);
        await JsonSerializer.SerializeAsync(destination, file, SerializerOptions, cancelToken);
    }

    private async Task<Dictionary<int, DateTime>> GetFirstDataEventsAsync(CancellationToken cancelToken)
    {
        await using var connection = clickhouseConnectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<FirstEventRow>(new CommandDefinition(
            FirstDataEventsQuery,
            cancellationToken: cancelToken));

        var byPersonnelId = new Dictionary<int, DateTime>();
        foreach (var row in rows)
            byPersonnelId[row.RecorderId] = new DateTime(row.FirstEventAt.Ticks, DateTimeKind.Utc);

        return byPersonnelId;
    }

    private async Task<(Dictionary<int, DateTime?> Markup, Dictionary<int, DateTime?> Analysis)> GetFirstMilestonesAsync(
        TaskMiningDbContext taskMiningDbContext,
        IReadOnlyList<int> personnelIds,
        TelemetryDbContext telemetryDbContext,
        CancellationToken cancelToken)
    {
        var firstMarkupByPersonnelId = new Dictionary<int, DateTime?>();
        var firstAnalysisByPersonnelId = new Dictionary<int, DateTime?>();

        // An empty id list returns two empty dictionaries at once and sends no queries.
        if (personnelIds.Count == 0)
            return (firstMarkupByPersonnelId, firstAnalysisByPersonnelId);

        var recorderData = await taskMiningDbContext.Recorders
            .AsNoTracking()
            .Where(recorder => personnelIds.Contains(recorder.Id))
            .Select(recorder => new { recorder.Id, recorder.GuidIdentifier })
            .ToListAsync(cancelToken);

        // Despite its name, this maps each recorder guid to a personnel id. When several recorders
        // share a guid, the first one returned keeps it.
        var guidByPersonnelId = recorderData
            .GroupBy(pair => pair.GuidIdentifier)
            .ToDictionary(group => group.Key, group => group.First().Id);

        var guids = guidByPersonnelId.Keys.ToList();

        // Milestones are stored against the recorder guid and are translated back to personnel ids
        // below. A repeated guid for the same milestone type makes ToDictionaryAsync throw.
        var markupQuery = await telemetryDbContext.TtvMilestones
            .AsNoTracking()
            .Where(milestone => guids.Contains(milestone.EntityId)
                                && milestone.MilestoneType == TtvMilestoneType.FirstOperationMarked)
            .ToDictionaryAsync(
                milestone => milestone.EntityId,
                milestone => (DateTime?)milestone.OccurredAt,
                cancelToken);

        foreach (var (guid, occurredAt) in markupQuery)
        {
            // Only guids present in the map produce an entry; any other guid is skipped.
            if (guidByPersonnelId.TryGetValue(guid, out var personnelId))
                firstMarkupByPersonnelId[personnelId] = occurredAt;
        }

        // Same lookup as above, but for the WorkdayPhotoViewed milestone, which feeds the frd
        // section.
        var analysisQuery = await telemetryDbContext.TtvMilestones
            .AsNoTracking()
            .Where(milestone => guids.Contains(milestone.EntityId)
                                && milestone.MilestoneType == TtvMilestoneType.WorkdayPhotoViewed)
            .ToDictionaryAsync(
                milestone => milestone.EntityId,
                milestone => (DateTime?)milestone.OccurredAt,
                cancelToken);

        foreach (var (guid, occurredAt) in analysisQuery)
        {
            if (guidByPersonnelId.TryGetValue(guid, out var personnelId))
                firstAnalysisByPersonnelId[personnelId] = occurredAt;
        }

        return (firstMarkupByPersonnelId, firstAnalysisByPersonnelId);
    }

    /// <summary>
    /// Pairs the prepared data with no I/O. A personnel id or candidate missing from any dictionary
    /// gets null from GetValueOrDefault rather than an exception, and a null on either side makes
    /// its duration null.
    /// </summary>
    internal static OaTtvMetricsFile Build(
        IReadOnlyList<int> personnelIds,
        IReadOnlyDictionary<int, DateTime> firstDataEvents,
        IReadOnlyDictionary<int, DateTime?> firstMarkupByPersonnelId,
        IReadOnlyDictionary<int, DateTime?> firstAnalysisByPersonnelId,
        IReadOnlyList<WelveLia.Domain.TaskRecorder.Entities.AutomationCandidate> candidates,
        IReadOnlyDictionary<Guid, DateTime?> firstExportsByCandidateId)
    {
        // Each markup duration runs from the personnel id's first ClickHouse event to its first
        // marked operation.
        var markup = personnelIds.Select(personnelId => new OaPersonnelMarkupTtvMetrics
        {
            PersonnelId = personnelId,
            CreatedPersonnelData = CreatedPersonnelData(firstDataEvents, personnelId),
            FirstMarkupAt = firstMarkupByPersonnelId.GetValueOrDefault(personnelId),
            TtvMarkup = ToIso8601Duration(
                firstMarkupByPersonnelId.GetValueOrDefault(personnelId),
                CreatedPersonnelData(firstDataEvents, personnelId))
        }).ToList();

        // Each robotization duration runs from the candidate's CreatedOn to its first RPA export.
        var robotization = candidates.Select(candidate => new OaRpaRobotizationTtvMetrics
        {
            RpaCandidateId = candidate.Id,
            CreatedRpaCandidate = candidate.CreatedOn,
            FirstRpaListExport = firstExportsByCandidateId.GetValueOrDefault(candidate.Id),
            TtvRobotization = ToIso8601Duration(
                firstExportsByCandidateId.GetValueOrDefault(candidate.Id),
                candidate.CreatedOn)
        }).ToList();

        // Same shape as markup, but it ends at the first workday photo view instead of the first
        // marked operation.
        var frd = personnelIds.Select(personnelId => new OaPersonnelFrdTtvMetrics
        {
            PersonnelId = personnelId,
            CreatedPersonnelData = CreatedPersonnelData(firstDataEvents, personnelId),
            FirstAnalysisAt = firstAnalysisByPersonnelId.GetValueOrDefault(personnelId),
            TtvFrd = ToIso8601Duration(
                firstAnalysisByPersonnelId.GetValueOrDefault(personnelId),
                CreatedPersonnelData(firstDataEvents, personnelId))
        }).ToList();

        return new OaTtvMetricsFile
        {
            Markup = markup,
            Robotization = robotization,
            Frd = frd
        };
    }

    /// <summary>
    /// Returns null when the id has no ClickHouse events, which in turn nulls both of its
    /// durations.
    /// </summary>
    private static DateTime? CreatedPersonnelData(
        IReadOnlyDictionary<int, DateTime> firstDataEvents,
        int personnelId) =>
        firstDataEvents.TryGetValue(personnelId, out var timestamp)
            ? timestamp
            : (DateTime?)null;

    /// <summary>
    /// Returns null when either time is missing; otherwise it writes the gap as an ISO 8601
    /// duration using only days, hours, minutes and seconds. Days never roll up into months or
    /// years.
    /// </summary>
    internal static string? ToIso8601Duration(DateTime? firstAt, DateTime? createdAt)
    {
        if (firstAt is null || createdAt is null)
            return null;

        var duration = firstAt.Value - createdAt.Value;
        // Clamps a negative gap to zero, so a milestone that comes before its start time is
        // reported as PT0S.
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;

        // Any fraction of a second is dropped. For example, 90061.7 seconds becomes 1 day, 1 hour,
        // 1 minute and 1 second, written P1DT1H1M1S; exactly 3600 seconds becomes PT1H.
        var totalSeconds = (long)Math.Floor(duration.TotalSeconds);
        var days = totalSeconds / 86400;
        var hours = (totalSeconds % 86400) / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;

        var datePart = new List<string>();
        if (days > 0)
            datePart.Add($"{days}D");

        var timePart = new List<string>();
        if (hours > 0)
            timePart.Add($"{hours}H");
        if (minutes > 0)
            timePart.Add($"{minutes}M");
        if (seconds > 0)
            timePart.Add($"{seconds}S");

        // The T separator is added only when at least one time component is non-zero, so a whole
        // number of days gives just P2D.
        if (timePart.Count > 0)
            datePart.Add("T" + string.Concat(timePart));

        // When every component is zero, the result is PT0S rather than a bare P.
        return datePart.Count > 0 ? "P" + string.Concat(datePart) : "PT0S";
    }

    /// <summary>
    /// Target type for Dapper's mapping of the ClickHouse query rows.
    /// </summary>
    private sealed class FirstEventRow
    {
        public int RecorderId { get; init; }
        public DateTime FirstEventAt { get; init; }
    }
}
