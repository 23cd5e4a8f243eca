/*
 * Builds workday reports for one recorder or for a selection of recorders. Recorder metadata is
 * read through the Entity Framework context, and the daily numbers and app usage are read with
 * Dapper over a new ClickHouse connection per call, using SQL text from WorkdayPhotoQueries. Rows
 * are mapped into day DTOs and passed to WorkdayMetricsCalculator for KPIs, hour histograms,
 * duration bins and calendar breakdowns. Single-recorder methods return null when the recorder is
 * missing or deleted. Summary methods first resolve the filters into an id-to-display-name map,
 * and return empty results without querying ClickHouse when that map is empty.
 */
using System.Data;
using Dapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.TaskMining;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public class WorkdayPhotoService : IWorkdayPhotoService
{
    private readonly PSDatabaseContext _db;
    private readonly ClickhouseConnectionFactory _connectionFactory;
    private readonly ITtvMilestoneRecorder _ttvMilestoneRecorder;

    // Recorder metadata is persisted in Postgres, while Workday numbers live in ClickHouse.
    public WorkdayPhotoService(
        PSDatabaseContext db,
        ClickhouseConnectionFactory connectionFactory,
        ITtvMilestoneRecorder ttvMilestoneRecorder)
    {
        _db = db;
        _connectionFactory = connectionFactory;
        _ttvMilestoneRecorder = ttvMilestoneRecorder;
    }

    /// <summary>
    /// Returns null only for a missing or soft-deleted recorder; an existing recorder with no rows
    /// still gets a full response over an empty day list. The UTC offset is used only by the
    /// start-hour and end-hour builders, and every other metric is derived from the same mapped day
    /// list.
    /// </summary>
    public async Task<WorkdayDaysResponseDto?> GetDaysAsync(
        int recorderId,
        DateOnly from,
        DateOnly to,
        int utcOffsetMinutes,
        CancellationToken ct)
    {
        // The existence check keeps callers from treating an empty dataset as a valid empty report.
        var recorder = await GetRecorderAsync(recorderId, ct);
        if (recorder is null)
        {
            return null;
        }

        // Each call opens its own connection, which is disposed asynchronously when the method
        // exits.
        await using var connection = _connectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<DayRow>(new CommandDefinition(
            WorkdayPhotoQueries.BuildDaysQuery(),
            BuildParameters(recorderId, from, to),
            cancellationToken: ct));

        // DateOnly.FromDateTime drops the time part, so only the calendar day of the row's Date
        // column is kept.
        var days = rows.Select(row => new WorkdayDayDto(
            DateOnly.FromDateTime(row.Date),
            row.StartTime,
            row.EndTime,
            row.DayHours,
            row.PlanHours,
            row.ProductiveHours,
            row.UnproductiveHours,
            row.IdleHours)).ToList();

        return new WorkdayDaysResponseDto(
            recorder,
            days,
            WorkdayMetricsCalculator.BuildKpi(days),
            WorkdayMetricsCalculator.BuildStartHours(days, utcOffsetMinutes),
            WorkdayMetricsCalculator.BuildEndHours(days, utcOffsetMinutes),
            WorkdayMetricsCalculator.BuildDurationBins(days),
            WorkdayMetricsCalculator.BuildByMonthDay(days));
    }

    /// <summary>
    /// Dapper maps the app rows straight into WorkdayAppDto by column name, so the query's column
    /// aliases must match that DTO's members.
    /// </summary>
    public async Task<WorkdayAppsResponseDto?> GetAppsAsync(int recorderId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Distinguish "no recorder" from "recorder with no app frames" for the controller.
        if (await GetRecorderAsync(recorderId, ct) is null)
        {
            return null;
        }

        await using var connection = _connectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<WorkdayAppDto>(new CommandDefinition(
            WorkdayPhotoQueries.BuildAppsQuery(),
            BuildParameters(recorderId, from, to),
            cancellationToken: ct));

        return new WorkdayAppsResponseDto(rows.ToList());
    }

    /// <summary>
    /// The range query is bound only by recorder id, with no date limits, so it reports the full
    /// span of stored data.
    /// </summary>
    public async Task<WorkdayRangeDto?> GetRangeAsync(int recorderId, CancellationToken ct)
    {
        // Missing recorders return null; recorders without data keep the existing empty-range DTO shape.
        var recorder = await GetRecorderAsync(recorderId, ct);
        if (recorder is null)
        {
            return null;
        }

        await using var connection = _connectionFactory.CreateConnection();
        var range = await connection.QuerySingleOrDefaultAsync<RangeRow>(new CommandDefinition(
            WorkdayPhotoQueries.BuildRangeQuery(),
            new { RecorderId = recorderId },
            cancellationToken: ct));

        // A missing row, or a null on either bound, both yield the empty range, and in that case
        // no milestone is recorded.
        if (range?.MinDate is null || range.MaxDate is null)
        {
            return new WorkdayRangeDto(null, null);
        }

        // The milestone is recorded only when the recorder has data. It is awaited before the
        // range is returned, so a failure there fails the whole call.
        await RecordFirstAnalysisViewedAsync(recorderId, ct);

        return new WorkdayRangeDto(
            DateOnly.FromDateTime(range.MinDate.Value),
            DateOnly.FromDateTime(range.MaxDate.Value));
    }

    /// <summary>
    /// Looks the recorder up again to get its GUID, without the deleted filter; GetRangeAsync has
    /// already checked that the recorder exists.
    /// </summary>
    private async Task RecordFirstAnalysisViewedAsync(int recorderId, CancellationToken cancellationToken)
    {
        // The projection casts to Guid? so that a missing row gives null rather than Guid.Empty,
        // which is what FirstOrDefault would return for a plain Guid.
        var recorderGuid = await _db.TaskRecorders
            .AsNoTracking()
            .Where(recorder => recorder.Id == recorderId)
            .Select(recorder => (Guid?)recorder.GuidIdentifier)
            .FirstOrDefaultAsync(cancellationToken);

        if (recorderGuid is null)
        {
            return;
        }

        await _ttvMilestoneRecorder.RecordFirstOccurrence(
            recorderGuid.Value,
            TtvMilestoneType.WorkdayPhotoViewed,
            cancellationToken);
    }

    /// <summary>
    /// The employee count is the number of distinct recorder ids that actually have day rows, not
    /// the size of the selection. For example, three selected recorders with rows for only two give
    /// a count of 2. The selection map is passed to BuildByEmployee so each employee entry can
    /// carry its display name.
    /// </summary>
    public async Task<WorkdaySummaryResponseDto?> GetSummaryDaysAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        DateOnly from,
        DateOnly to,
        int utcOffsetMinutes,
        CancellationToken ct)
    {
        var selection = await ResolveSelectionAsync(departments, recorderIds, ct);
        // An empty selection returns the empty summary and never opens a ClickHouse connection.
        if (selection.Count == 0)
        {
            return EmptySummary(utcOffsetMinutes);
        }

        await using var connection = _connectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<EmployeeDayRow>(new CommandDefinition(
            WorkdayPhotoQueries.BuildSummaryDaysQuery(),
            BuildSelectionParameters(selection.Keys, from, to),
            cancellationToken: ct));

        var employeeDays = rows.Select(row => new WorkdayEmployeeDayDto(
            row.RecorderId,
            new WorkdayDayDto(
                DateOnly.FromDateTime(row.Date),
                row.StartTime,
                row.EndTime,
                row.DayHours,
                row.PlanHours,
                row.ProductiveHours,
                row.UnproductiveHours,
                row.IdleHours))).ToList();
        // Flattening drops the recorder id, so the KPIs and histograms pool every employee-day
        // together; only BuildByDate and BuildByEmployee see the per-recorder split.
        var days = employeeDays.Select(employeeDay => employeeDay.Day).ToList();

        return new WorkdaySummaryResponseDto(
            employeeDays.Select(employeeDay => employeeDay.RecorderId).Distinct().Count(),
            WorkdayMetricsCalculator.BuildKpi(days),
            WorkdayMetricsCalculator.BuildByDate(employeeDays),
            WorkdayMetricsCalculator.BuildStartHours(days, utcOffsetMinutes),
            WorkdayMetricsCalculator.BuildEndHours(days, utcOffsetMinutes),
            WorkdayMetricsCalculator.BuildDurationBins(days),
            WorkdayMetricsCalculator.BuildByMonthDay(days),
            WorkdayMetricsCalculator.BuildByEmployee(employeeDays, selection));
    }

    public async Task<WorkdayAppsResponseDto> GetSummaryAppsAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        var selection = await ResolveSelectionAsync(departments, recorderIds, ct);
        if (selection.Count == 0)
        {
            return new WorkdayAppsResponseDto(Array.Empty<WorkdayAppDto>());
        }

        await using var connection = _connectionFactory.CreateConnection();
        var rows = await connection.QueryAsync<WorkdayAppDto>(new CommandDefinition(
            WorkdayPhotoQueries.BuildSummaryAppsQuery(),
            BuildSelectionParameters(selection.Keys, from, to),
            cancellationToken: ct));

        return new WorkdayAppsResponseDto(rows.ToList());
    }

    /// <summary>
    /// Unlike GetRangeAsync, this method records no milestone and never returns null.
    /// </summary>
    public async Task<WorkdayRangeDto> GetSummaryRangeAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        CancellationToken ct)
    {
        var selection = await ResolveSelectionAsync(departments, recorderIds, ct);
        if (selection.Count == 0)
        {
            return new WorkdayRangeDto(null, null);
        }

        await using var connection = _connectionFactory.CreateConnection();
        // The selected ids are sent as an array, so the summary range query receives the whole
        // selection in one parameter.
        var range = await connection.QuerySingleOrDefaultAsync<RangeRow>(new CommandDefinition(
            WorkdayPhotoQueries.BuildSummaryRangeQuery(),
            new { RecorderIds = selection.Keys.ToArray() },
            cancellationToken: ct));

        if (range?.MinDate is null || range.MaxDate is null)
        {
            return new WorkdayRangeDto(null, null);
        }

        return new WorkdayRangeDto(
            DateOnly.FromDateTime(range.MinDate.Value),
            DateOnly.FromDateTime(range.MaxDate.Value));
    }

    /// <summary>
    /// Starts from recorders that are not soft-deleted. An empty filter adds no condition, while a
    /// non-empty filter narrows the result, so both filters together give their intersection. For
    /// example, the departments ["Sales"] with the ids [1, 2] keep only Sales recorders whose id is
    /// 1 or 2. Both filters empty select every non-deleted recorder.
    /// </summary>
    private async Task<Dictionary<int, string>> ResolveSelectionAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        CancellationToken ct)
    {
        var query = _db.TaskRecorders
            .AsNoTracking()
            .Where(recorder => !recorder.IsDeleted);

        if (departments.Count > 0)
        {
            // Empty filters mean "all"; non-empty filters intersect with the other filter.
            query = query.Where(recorder => departments.Contains(recorder.Department));
        }

        if (recorderIds.Count > 0)
        {
            query = query.Where(recorder => recorderIds.Contains(recorder.Id));
        }

        var recorders = await query
            .Select(recorder => new { recorder.Id, recorder.Name, recorder.Employee })
            .ToListAsync(ct);

        // The display name is the Employee value unless it is null, empty or whitespace, in which
        // case the recorder's Name is used; an Employee of "  " therefore falls back to Name.
        return recorders.ToDictionary(
            recorder => recorder.Id,
            recorder => string.IsNullOrWhiteSpace(recorder.Employee) ? recorder.Name : recorder.Employee);
    }

    /// <summary>
    /// The KPI, start-hour, end-hour and duration-bin parts are built by running the calculator
    /// over an empty list, so their shape matches a real response. The by-date, month-day and
    /// employee lists are simply empty arrays.
    /// </summary>
    private static WorkdaySummaryResponseDto EmptySummary(int utcOffsetMinutes)
    {
        return new WorkdaySummaryResponseDto(
            0,
            WorkdayMetricsCalculator.BuildKpi(Array.Empty<WorkdayDayDto>()),
            Array.Empty<WorkdaySummaryDateDto>(),
            WorkdayMetricsCalculator.BuildStartHours(Array.Empty<WorkdayDayDto>(), utcOffsetMinutes),
            WorkdayMetricsCalculator.BuildEndHours(Array.Empty<WorkdayDayDto>(), utcOffsetMinutes),
            WorkdayMetricsCalculator.BuildDurationBins(Array.Empty<WorkdayDayDto>()),
            Array.Empty<WorkdayMonthDayDto>(),
            Array.Empty<WorkdayEmployeeSummaryDto>());
    }

    /// <summary>
    /// Matches by id and excludes soft-deleted recorders, resolving to null when no row qualifies;
    /// every single-recorder endpoint uses this as its existence check.
    /// </summary>
    private Task<WorkdayRecorderDto?> GetRecorderAsync(int recorderId, CancellationToken ct)
    {
        return _db.TaskRecorders
            .AsNoTracking()
            .Where(recorder => recorder.Id == recorderId && !recorder.IsDeleted)
            .Select(recorder => new WorkdayRecorderDto(
                recorder.Id,
                recorder.Name,
                recorder.Employee,
                recorder.Department))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// The dates are sent as year-month-day text, not as date values, which is the form the queries
    /// compare against.
    /// </summary>
    private static object BuildParameters(int recorderId, DateOnly from, DateOnly to)
    {
        return new
        {
            RecorderId = recorderId,
            From = from.ToString("yyyy-MM-dd"),
            To = to.ToString("yyyy-MM-dd")
        };
    }

    private static object BuildSelectionParameters(IEnumerable<int> recorderIds, DateOnly from, DateOnly to)
    {
        return new
        {
            RecorderIds = recorderIds.ToArray(),
            From = from.ToString("yyyy-MM-dd"),
            To = to.ToString("yyyy-MM-dd")
        };
    }

    /// <summary>
    /// Dapper fills these properties by matching column names. StartTime, EndTime and PlanHours are
    /// nullable so that days without those values still map. The class is left unsealed because
    /// EmployeeDayRow extends it.
    /// </summary>
    private class DayRow
    {
        public DateTime Date { get; init; }
        public DateTime? StartTime { get; init; }
        public DateTime? EndTime { get; init; }
        public double DayHours { get; init; }
        public double? PlanHours { get; init; }
        public double ProductiveHours { get; init; }
        public double UnproductiveHours { get; init; }
        public double IdleHours { get; init; }
    }

    /// <summary>
    /// Both bounds are nullable because min and max over a recorder with no rows can come back as
    /// null.
    /// </summary>
    private sealed class RangeRow
    {
        public DateTime? MinDate { get; init; }
        public DateTime? MaxDate { get; init; }
    }

    /// <summary>
    /// Adds the recorder id to the shared day columns so each summary row can be attributed to one
    /// employee.
    /// </summary>
    private sealed class EmployeeDayRow : DayRow
    {
        public int RecorderId { get; init; }
    }
}
