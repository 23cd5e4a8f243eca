/*
 * Narrows one run's trace time rows to the traces and recorders an analytics filter admits.
 * Recorders that are not deleted are loaded first and cut to the allowed departments in memory.
 * Trace times are then filtered in the query by run, date range and employee ids, and afterwards
 * by department through the loaded recorder map. The result bundles the distinct trace ids, each
 * trace's recorder, the recorders involved and the count of distinct trace dates.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read;

/// <summary>
/// Resolves which traces and recorders fall within an <see cref="AnalyticsFilter"/>. The
/// department fact lives on the recorder, so a department filter selects recorders, and
/// the traces are taken from those recorders within the date range and time-row timing.
/// </summary>
public class TraceScopeResolver(TaskMiningDbContext context)
{
    /// <summary>
    /// Department key for recorders whose department is null, empty or whitespace, so they can
    /// still be allowed or selected by department.
    /// </summary>
    public const string NoDepartment = "NO_DEPARTMENT";

    public async Task<TraceScope> ResolveAsync(
        int runId,
        AnalyticsFilter filter,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        // The allowed-department check runs after ToListAsync, in memory, against the normalised
        // department.
        var recorders = (await context.Recorders
                .Where(recorder => !recorder.IsDeleted)
                .Select(recorder => new { recorder.Id, recorder.Employee, recorder.Name, recorder.Department })
                .ToListAsync(cancellationToken))
            .Where(recorder => allowedDepartments is null || allowedDepartments.Contains(
                string.IsNullOrWhiteSpace(recorder.Department) ? NoDepartment : recorder.Department!))
            .ToDictionary(
                recorder => recorder.Id,
                recorder => new RecorderInfo(
                    RecorderNameResolver.DisplayName(recorder.Id, recorder.Employee, recorder.Name),
                    string.IsNullOrWhiteSpace(recorder.Department) ? NoDepartment : recorder.Department!));

        var times = context.TraceTimes.Where(trace => trace.RunId == runId && trace.RecorderId != null);
        // Once either bound is set, rows with no TraceDate drop out.
        if (filter.From is { } from) times = times.Where(trace => trace.TraceDate != null && trace.TraceDate >= from);
        if (filter.To is { } to) times = times.Where(trace => trace.TraceDate != null && trace.TraceDate <= to);
        // Employees holds recorder ids, matched against RecorderId.
        if (filter.Employees.Count > 0)
            times = times.Where(trace => filter.Employees.Contains(trace.RecorderId!.Value));

        var traces = (await times
                .Select(trace => new { trace.TraceId, RecorderId = trace.RecorderId!.Value, trace.TraceDate })
                .ToListAsync(cancellationToken))
            .Where(trace => recorders.ContainsKey(trace.RecorderId))
            .Where(trace =>
                filter.Departments.Count == 0 ||
                filter.Departments.Contains(recorders[trace.RecorderId].Department ?? NoDepartment))
            .ToList();

        if (traces.Count == 0)
            return TraceScope.Empty;

        return new TraceScope(
            [.. traces.Select(trace => trace.TraceId).Distinct()],
            traces.GroupBy(trace => trace.TraceId).ToDictionary(group => group.Key, group => group.First().RecorderId),
            traces.Select(trace => trace.RecorderId).Distinct().ToDictionary(id => id, id => recorders[id]),
            traces.Where(trace => trace.TraceDate.HasValue).Select(trace => trace.TraceDate!.Value).Distinct().Count());
    }
}
