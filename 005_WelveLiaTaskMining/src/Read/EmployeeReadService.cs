/*
 * Builds read-only employee views for one run of the task-mining data: a ranked employee list, a
 * single employee's profile with an activity calendar, and one employee's timeline for a single
 * day. Each public method first gets the run id from the model store's selected-epoch call and
 * returns an empty list or null when there is none. Every later query filters on that run id so
 * rows from other runs never mix. Trace ids link a recorder's TraceTimes rows to operation records
 * and to process and theme occurrences. Department access sets, when given, are checked per trace
 * row in the list and through the Recorders table for the profile and day views.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

public class EmployeeReadService
{
    private readonly TaskMiningDbContext _context;
    private readonly RecorderNameResolver _nameResolver;
    private readonly ModelStore _modelStore;

    public EmployeeReadService(
        TaskMiningDbContext context,
        RecorderNameResolver nameResolver,
        ModelStore modelStore)
    {
        _context = context;
        _nameResolver = nameResolver;
        _modelStore = modelStore;
    }

    public async Task<IReadOnlyList<EmployeeListItemDto>> GetListAsync(
        string? department,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        // With no selected run there is nothing to aggregate, so the list is empty rather than
        // null.
        var run = await LatestRunIdAsync(cancellationToken);
        if (run is null)
            return new List<EmployeeListItemDto>();

        var filter = DepartmentFilter.Resolve(department);

        // Rows without a recorder are dropped here because the grouping below dereferences
        // RecorderId with the null-forgiving operator.
        var baseRows = _context.TraceTimes
            .Where(trace => trace.RunId == run.Value && trace.RecorderId != null);
        if (filter is not null)
            baseRows = baseRows.Where(trace => trace.Department == filter);
        // A trace with a null or empty department passes only when the allowed set contains the
        // "NO_DEPARTMENT" key; otherwise its department must be in the set.
        if (allowedDepartments is not null)
            baseRows = baseRows.Where(trace =>
                string.IsNullOrEmpty(trace.Department)
                    ? allowedDepartments.Contains("NO_DEPARTMENT")
                    : allowedDepartments.Contains(trace.Department));

        var traces = await baseRows
            .Select(trace => new
            {
                trace.RecorderId,
                trace.TraceId,
                trace.Department,
                trace.TraceDate
            })
            .ToListAsync(cancellationToken);

        if (traces.Count == 0)
            return new List<EmployeeListItemDto>();

        // Names are resolved for all recorders in one batch call, so the per-group loop below only
        // does dictionary lookups.
        var recorderIds = traces.Select(trace => trace.RecorderId!.Value).Distinct().ToList();
        var names = await _nameResolver.ResolveAsync(recorderIds, cancellationToken);

        var traceIds = traces.Select(trace => trace.TraceId).Distinct().ToList();
        // One grouped query counts operation records per trace for every trace at once; the loop
        // then sums these counts per recorder without further queries for the total.
        var opsPerTrace = await _context.TraceOperations
            .Where(record => record.RunId == run.Value && traceIds.Contains(record.TraceId))
            .GroupBy(record => record.TraceId)
            .Select(group => new { TraceId = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken);
        var opsLookup = opsPerTrace.ToDictionary(entry => entry.TraceId, entry => entry.Count);

        var items = new List<EmployeeListItemDto>();
        foreach (var group in traces.GroupBy(trace => trace.RecorderId!.Value))
        {
            var groupTraceIds = group.Select(trace => trace.TraceId).Distinct().ToList();
            // Trace ids are de-duplicated first, so a trace with several TraceTimes rows is summed
            // once; traces with no operation records add 0 through GetValueOrDefault.
            var opsTotal = groupTraceIds.Sum(id => opsLookup.GetValueOrDefault(id));
            // Active days are distinct non-null trace dates; for example, three traces on two
            // dates give 2, and traces with no date do not count.
            var daysActive = group
                .Where(trace => trace.TraceDate != null)
                .Select(trace => trace.TraceDate!.Value)
                .Distinct()
                .Count();
            // Recorders unknown to the resolver still get a row, with the fallback name and no
            // phone.
            var (fullName, phoneNormalized) = names.TryGetValue(group.Key, out var name)
                ? name
                : (RecorderNameResolver.Fallback(group.Key), null);

            // The department shown is that of the recorder's first trace row. The distinct process
            // and operation counts run two more queries per recorder, awaited one after the other
            // because a DbContext does not support parallel queries. The average is rounded to one
            // decimal: 10 operations over 3 days gives 3.3.
            items.Add(new EmployeeListItemDto(
                group.Key,
                fullName,
                phoneNormalized,
                group.First().Department,
                opsTotal,
                await ProcessesCountForTraces(run.Value, groupTraceIds, cancellationToken),
                await OperationsCountForTraces(run.Value, groupTraceIds, cancellationToken),
                daysActive,
                daysActive == 0 ? 0 : Math.Round((double)opsTotal / daysActive, 1)));
        }

        // The list is ordered by the DTO's RoutineOperationsTotal, highest first.
        return items.OrderByDescending(item => item.RoutineOperationsTotal).ToList();
    }

    public async Task<EmployeeProfileDto?> GetProfileAsync(
        int recorderId,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        // The access check runs before the run lookup. A recorder that is missing or deleted
        // resolves to a null department, so it passes only if "NO_DEPARTMENT" is allowed.
        if (allowedDepartments is not null
            && !await IsRecorderAllowedAsync(recorderId, allowedDepartments, cancellationToken))
            return null;
        var run = await LatestRunIdAsync(cancellationToken);
        if (run is null)
            return null;

        var traces = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Value && trace.RecorderId == recorderId)
            .Select(trace => new { trace.TraceId, trace.Department, trace.TraceDate })
            .ToListAsync(cancellationToken);

        // A recorder with no traces in the selected run has no profile, so null is returned
        // instead of an empty one.
        if (traces.Count == 0)
            return null;

        var names = await _nameResolver.ResolveAsync(new[] { recorderId }, cancellationToken);
        var (fullName, phone) = names.TryGetValue(recorderId, out var name)
            ? name
            : (RecorderNameResolver.Fallback(recorderId), null);

        var traceIds = traces.Select(trace => trace.TraceId).Distinct().ToList();

        // Joining each operation record back to this recorder's TraceTimes rows gets its trace
        // date, so the query returns one count of operation records per date. Records whose trace
        // has no date are dropped.
        var days = await _context.TraceOperations
            .Where(record => record.RunId == run.Value && traceIds.Contains(record.TraceId))
            .Join(
                _context.TraceTimes.Where(trace => trace.RunId == run.Value && trace.RecorderId == recorderId),
                record => record.TraceId,
                trace => trace.TraceId,
                (record, trace) => trace.TraceDate)
            .Where(date => date != null)
            .GroupBy(date => date!.Value)
            .Select(group => new { Date = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken);

        // The busiest day sets the scale for HeatLevel; with no days it stays 0, and every cell
        // would get level 0.
        var maxOps = days.Count == 0 ? 0 : days.Max(entry => entry.Count);
        var calendar = days
            .Select(entry => new CalendarCellDto(entry.Date, entry.Count, HeatLevel(entry.Count, maxOps)))
            .OrderBy(cell => cell.Date)
            .ToList();

        var processes = await EmployeeProcesses(run.Value, traceIds, cancellationToken);
        var operations = await EmployeeOperations(run.Value, traceIds, cancellationToken);

        // The profile's total and day count come from the calendar, so unlike the list they leave
        // out records on traces without a date.
        var recordTotal = calendar.Sum(cell => cell.OpsCount);
        var daysTotal = calendar.Count;

        // Processes are sorted by sessions count, so the first one, if any, gives the name of the
        // employee's most frequent process.
        return new EmployeeProfileDto(
            new EmployeeListItemDto(
                recorderId,
                fullName,
                phone,
                traces.First().Department,
                recordTotal,
                processes.Count,
                operations.Count,
                daysTotal,
                daysTotal == 0 ? 0 : Math.Round((double)recordTotal / daysTotal, 1)),
            processes.FirstOrDefault()?.Name,
            calendar,
            processes,
            operations);
    }

    /// <summary>
    /// Maps a day's count to a level from 0 to 4 relative to the busiest day. For example, 3 of a
    /// maximum of 10 gives 0.3 × 4 = 1.2, which rounds up to 2; the maximum day gets 4, and any
    /// positive count gets at least 1.
    /// </summary>
    public static int HeatLevel(int opsCount, int maxOps)
    {
        if (opsCount <= 0 || maxOps <= 0)
            return 0;

        return (int)Math.Ceiling(opsCount / (double)maxOps * 4);
    }

    public async Task<EmployeeDayDto?> GetDayAsync(
        int recorderId,
        DateOnly date,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        if (allowedDepartments is not null
            && !await IsRecorderAllowedAsync(recorderId, allowedDepartments, cancellationToken))
            return null;
        var run = await LatestRunIdAsync(cancellationToken);
        if (run is null)
            return null;

        // Only traces of this recorder dated on the requested day count; if there are none, the
        // day view is null.
        var dayTraceIds = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Value && trace.RecorderId == recorderId && trace.TraceDate == date)
            .Select(trace => trace.TraceId)
            .ToListAsync(cancellationToken);

        if (dayTraceIds.Count == 0)
            return null;

        // Active time is summed from the same TraceTimes filter in a separate query, not from
        // operation durations.
        var activeSeconds = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Value && trace.RecorderId == recorderId && trace.TraceDate == date)
            .SumAsync(trace => trace.ActiveSeconds, cancellationToken);

        // Operation records are joined to their operation definitions in the same run to get
        // LocalId and LlmName.
        var opsRows = await _context.TraceOperations
            .Where(record => record.RunId == run.Value && dayTraceIds.Contains(record.TraceId))
            .Join(
                _context.Operations.Where(operation => operation.RunId == run.Value),
                record => record.OperationId,
                operation => operation.Id,
                (record, operation) => new
                {
                    operation.LocalId,
                    operation.LlmName,
                    record.StartTs,
                    record.EndTs,
                    record.DurationS,
                    record.App,
                    record.TraceId,
                    record.OccurrenceIndex
                })
            .ToListAsync(cancellationToken);

        var operations = opsRows
            .Select(row =>
            {
                // The trace serial comes from parsing the string trace id; a non-numeric id
                // becomes 0.
                var traceSerial = int.TryParse(row.TraceId, out var serial) ? serial : 0;

                // An operation with no LlmName gets a placeholder name built from its LocalId.
                return new DayOperationDto(
                    row.LocalId,
                    row.LlmName ?? $"Операция {row.LocalId}",
                    row.App,
                    ToIso(row.StartTs),
                    CreditedSeconds(row.StartTs, row.EndTs, row.DurationS),
                    traceSerial,
                    row.OccurrenceIndex);
            })
            .ToList();

        // Credited operations are grouped per trace so each process or theme occurrence is
        // measured only against operations from its own trace.
        var creditedByTrace = opsRows
            .GroupBy(row => row.TraceId)
            .ToDictionary(group => group.Key, group => group
                .Select(row => new CreditedOperation(row.StartTs, CreditedSeconds(row.StartTs, row.EndTs, row.DurationS)))
                .ToList());

        var episodeRows = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == run.Value && dayTraceIds.Contains(occurrence.TraceId))
            .Join(
                _context.EpisodeProcesses.Where(process => process.RunId == run.Value),
                occurrence => occurrence.EpisodeProcessId,
                process => process.Id,
                (occurrence, process) => new
                {
                    occurrence.Id,
                    process.LlmName,
                    occurrence.TraceId,
                    occurrence.StartTs,
                    occurrence.EndTs
                })
            .ToListAsync(cancellationToken);

        // Each process occurrence may become several pieces, as split by
        // DaySegmentCalculator.Pieces using its trace's credited operations and MaxGapSeconds. A
        // trace with no operations passes an empty list. Each piece reports its wall-clock span
        // and its credited seconds separately.
        var processes = episodeRows
            .SelectMany(row => DaySegmentCalculator
                .Pieces(
                    row.StartTs,
                    row.EndTs,
                    creditedByTrace.GetValueOrDefault(row.TraceId) ?? new List<CreditedOperation>(),
                    DaySegmentCalculator.MaxGapSeconds)
                .Select(piece => new DayProcessDto(
                    row.Id,
                    row.LlmName ?? "Процесс",
                    ToIso(piece.Start),
                    SpanSeconds(piece),
                    piece.CreditedSeconds)))
            .ToList();

        // Theme occurrences are handled the same way as process occurrences, but are joined to
        // ProcessThemes and also keep the theme's LocalId.
        var themeRows = await _context.ProcessThemeOccurrences
            .Where(occurrence => occurrence.RunId == run.Value && dayTraceIds.Contains(occurrence.TraceId))
            .Join(
                _context.ProcessThemes.Where(theme => theme.RunId == run.Value),
                occurrence => occurrence.ProcessThemeId,
                theme => theme.Id,
                (occurrence, theme) => new
                {
                    occurrence.Id,
                    theme.LocalId,
                    theme.LlmName,
                    occurrence.TraceId,
                    occurrence.StartTs,
                    occurrence.EndTs
                })
            .ToListAsync(cancellationToken);

        var themes = themeRows
            .SelectMany(row => DaySegmentCalculator
                .Pieces(
                    row.StartTs,
                    row.EndTs,
                    creditedByTrace.GetValueOrDefault(row.TraceId) ?? new List<CreditedOperation>(),
                    DaySegmentCalculator.MaxGapSeconds)
                .Select(piece => new DayThemeDto(
                    row.Id,
                    row.LocalId,
                    row.LlmName ?? $"Тема {row.LocalId}",
                    ToIso(piece.Start),
                    SpanSeconds(piece),
                    piece.CreditedSeconds)))
            .ToList();

        // The result bundles the summed active seconds with the operation, process and theme
        // lists.
        return new EmployeeDayDto(activeSeconds, operations, processes, themes);
    }

    /// <summary>
    /// The stored DateTime is marked as UTC whatever its Kind, so the round-trip "o" string always
    /// carries a +00:00 offset and the value is not shifted by local time.
    /// </summary>
    private static string ToIso(DateTime start) =>
        new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)).ToString("o");

    /// <summary>
    /// The time window from start to end is clamped to zero or more. A positive duration is capped
    /// by the window, or used as is when the window is zero; without a positive duration the window
    /// itself is used. Examples with a 30-second window: duration 45 gives 30, duration 10 gives
    /// 10, duration 0 gives 30. A zero window with duration 12 gives 12.
    /// </summary>
    private static double CreditedSeconds(DateTime start, DateTime end, double durationSeconds)
    {
        var windowSeconds = Math.Max((end - start).TotalSeconds, 0d);

        return durationSeconds > 0
            ? Math.Min(durationSeconds, windowSeconds > 0 ? windowSeconds : durationSeconds)
            : windowSeconds;
    }

    /// <summary>
    /// Negative spans, where end is before start, are reported as 0.
    /// </summary>
    private static double SpanSeconds(DayPiece piece) =>
        Math.Max((piece.End - piece.Start).TotalSeconds, 0d);

    private async Task<bool> IsRecorderAllowedAsync(
        int recorderId, IReadOnlySet<string> allowedDepartments, CancellationToken cancellationToken)
    {
        // Deleted recorders are excluded, so they look the same as unknown ones: a null
        // department.
        var department = await _context.Recorders
            .Where(recorder => recorder.Id == recorderId && !recorder.IsDeleted)
            .Select(recorder => (string?)recorder.Department)
            .FirstOrDefaultAsync(cancellationToken);

        return DepartmentAllowed(department, allowedDepartments);
    }

    /// <summary>
    /// A null, empty or whitespace-only department is treated as having no department and checked
    /// against "NO_DEPARTMENT".
    /// </summary>
    private static bool DepartmentAllowed(string? department, IReadOnlySet<string> allowedDepartments) =>
        string.IsNullOrWhiteSpace(department)
            ? allowedDepartments.Contains("NO_DEPARTMENT")
            : allowedDepartments.Contains(department);

    /// <summary>
    /// Counts distinct episode processes across the given traces, so a process seen in several
    /// traces counts once.
    /// </summary>
    private async Task<int> ProcessesCountForTraces(
        int runId, List<string> traceIds, CancellationToken cancellationToken) =>
        await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId && traceIds.Contains(occurrence.TraceId))
            .Select(occurrence => occurrence.EpisodeProcessId)
            .Distinct()
            .CountAsync(cancellationToken);

    /// <summary>
    /// Counts distinct operation definitions across the given traces, not operation records.
    /// </summary>
    private async Task<int> OperationsCountForTraces(
        int runId, List<string> traceIds, CancellationToken cancellationToken) =>
        await _context.TraceOperations
            .Where(record => record.RunId == runId && traceIds.Contains(record.TraceId))
            .Select(record => record.OperationId)
            .Distinct()
            .CountAsync(cancellationToken);

    /// <summary>
    /// Rows are grouped by LocalId and LlmName, and each group's sessions count is the number of
    /// distinct traces it occurs in. A process with no LlmName gets a placeholder name from its
    /// LocalId. The list is ordered most-sessions first.
    /// </summary>
    private async Task<List<NamedCountDto>> EmployeeProcesses(
        int runId, List<string> traceIds, CancellationToken cancellationToken)
    {
        var rows = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId && traceIds.Contains(occurrence.TraceId))
            .Join(
                _context.EpisodeProcesses.Where(process => process.RunId == runId),
                occurrence => occurrence.EpisodeProcessId,
                process => process.Id,
                (occurrence, process) => new { process.LocalId, process.LlmName, occurrence.TraceId })
            .ToListAsync(cancellationToken);

        return rows
            .GroupBy(row => new { row.LocalId, row.LlmName })
            .Select(group => new NamedCountDto(
                group.Key.LocalId,
                group.Key.LlmName ?? $"Процесс {group.Key.LocalId}",
                group.Select(item => item.TraceId).Distinct().Count()))
            .OrderByDescending(item => item.SessionsCount)
            .ToList();
    }

    /// <summary>
    /// Works like EmployeeProcesses, but for operation definitions reached through TraceOperations.
    /// </summary>
    private async Task<List<NamedCountDto>> EmployeeOperations(
        int runId, List<string> traceIds, CancellationToken cancellationToken)
    {
        var rows = await _context.TraceOperations
            .Where(record => record.RunId == runId && traceIds.Contains(record.TraceId))
            .Join(
                _context.Operations.Where(operation => operation.RunId == runId),
                record => record.OperationId,
                operation => operation.Id,
                (record, operation) => new { operation.LocalId, operation.LlmName, record.TraceId })
            .ToListAsync(cancellationToken);

        return rows
            .GroupBy(row => new { row.LocalId, row.LlmName })
            .Select(group => new NamedCountDto(
                group.Key.LocalId,
                group.Key.LlmName ?? $"Операция {group.Key.LocalId}",
                group.Select(item => item.TraceId).Distinct().Count()))
            .OrderByDescending(item => item.SessionsCount)
            .ToList();
    }

    /// <summary>
    /// A null run id tells every public method that there is nothing to read.
    /// </summary>
    private async Task<int?> LatestRunIdAsync(CancellationToken cancellationToken) =>
        await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
}
