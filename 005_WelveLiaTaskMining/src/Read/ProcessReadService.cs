/*
 * Answers the process-explorer read queries against the run id that ModelStore reports as
 * selected, and each public method returns an empty page or null when no run is selected.
 * FilteredProcesses builds the base process query for that run, narrowed by department and
 * recorder. GetListAsync and GetDetailsAsync narrow it further through AllowedDepartmentProcessIds
 * and a few extra predicates. They then enrich the matching records with performer names from
 * RecorderNameResolver, mean occurrence durations and theme names. GetOccurrenceOperationsAsync
 * applies the same allowed-department rule to a single occurrence and lists the trace operations
 * that fall inside its time window.
 */
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace WelveLia.TaskMining.Read;

/// <summary>
/// Explorer reads against the current epoch-dimension run.
/// </summary>
public class ProcessReadService
{
    /// <summary>
    /// Database context used by every query here, plus the recorder name resolver and the store
    /// that supplies the selected run id.
    /// </summary>
    private readonly TaskMiningDbContext _context;
    private readonly RecorderNameResolver _nameResolver;
    private readonly ModelStore _modelStore;

    public ProcessReadService(
        TaskMiningDbContext context,
        RecorderNameResolver nameResolver,
        ModelStore modelStore)
    {
        _context = context;
        _nameResolver = nameResolver;
        _modelStore = modelStore;
    }

    /// <summary>
    /// SpecifyKind only relabels the stored value as UTC without shifting the clock time, so the
    /// round-trip "o" format prints it with a +00:00 offset.
    /// </summary>
    private static string ToIso(DateTime start) =>
        new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)).ToString("o");

    /// <summary>
    /// Rounds the span to whole minutes and clamps it to at least 1. A 20-second span gives 0.33,
    /// which rounds to 0 and is raised to 1. A 150-second span gives 2.5, and Math.Round's default
    /// to-even rounding makes that 2. Negative spans also become 1.
    /// </summary>
    private static int ToDurMin(DateTime start, DateTime end) =>
        Math.Max(1, (int)Math.Round((end - start).TotalMinutes));

    /// <summary>
    /// Processes of the run that contain at least one occurrence on an
    /// allowed-department trace.
    /// </summary>
    internal static IQueryable<int> AllowedDepartmentProcessIds(TaskMiningDbContext context, int runId, IReadOnlySet<string> allowedDepartments)
    {
        // A trace with a null or empty department passes only when the set contains
        // "NO_DEPARTMENT"; any other trace passes when its department is in the set. Distinct
        // collapses processes that have several allowed traces. The result stays an unexecuted
        // query that callers compose into their own Where.
        return context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId)
            .Join(
                context.TraceTimes.Where(trace => trace.RunId == runId
                    && (string.IsNullOrEmpty(trace.Department)
                        ? allowedDepartments.Contains("NO_DEPARTMENT")
                        : allowedDepartments.Contains(trace.Department))),
                occurrence => occurrence.TraceId,
                trace => trace.TraceId,
                (occurrence, trace) => occurrence.EpisodeProcessId)
            .Distinct();
    }

    /// <summary>
    /// A null filter or recorderId skips that narrowing. The filter uses exact equality, so traces
    /// with an empty department never match it. The two conditions are checked independently: a
    /// process passes when some occurrence is on a trace of the department and some occurrence,
    /// possibly a different one, is on a trace of the recorder.
    /// </summary>
    private IQueryable<EpisodeProcessRecord> FilteredProcesses(int runId, string? filter, int? recorderId = null)
    {
        IQueryable<EpisodeProcessRecord> query = _context.EpisodeProcesses
            .Where(process => process.RunId == runId);

        if (filter is not null)
        {
            // Left as an IQueryable so the Contains below is translated into a database subquery
            // rather than loading ids into memory.
            var idsInDept = _context.EpisodeProcessOccurrences
                .Where(occurrence => occurrence.RunId == runId)
                .Join(
                    _context.TraceTimes.Where(trace => trace.RunId == runId && trace.Department == filter),
                    occurrence => occurrence.TraceId,
                    trace => trace.TraceId,
                    (occurrence, trace) => occurrence.EpisodeProcessId)
                .Distinct();
            query = query.Where(process => idsInDept.Contains(process.Id));
        }

        if (recorderId.HasValue)
        {
            var idsForRecorder = _context.EpisodeProcessOccurrences
                .Where(occurrence => occurrence.RunId == runId)
                .Join(
                    _context.TraceTimes.Where(trace => trace.RunId == runId && trace.RecorderId == recorderId),
                    occurrence => occurrence.TraceId,
                    trace => trace.TraceId,
                    (occurrence, trace) => occurrence.EpisodeProcessId)
                .Distinct();
            query = query.Where(process => idsForRecorder.Contains(process.Id));
        }

        return query;
    }

    /// <summary>
    /// Id of the run the epoch builder last selected for read models.
    /// </summary>
    private async Task<int?> CurrentEpochRunIdAsync(CancellationToken cancellationToken)
    {
        // A null result means no run has been selected, and each public caller returns its empty
        // result in that case.
        return await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
    }

    /// <summary>
    /// Mean occurrence duration (seconds) per process of the run.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, double>> AverageDurationsAsync(
        int runId,
        IQueryable<EpisodeProcessRecord> processes,
        CancellationToken cancellationToken)
    {
        // Keeping processIds as a query pushes the filtering into the database. Only the matching
        // occurrence rows are loaded, and they are grouped in memory. Processes with no
        // occurrences are absent from the map, so callers read 0 through GetValueOrDefault. For
        // example, occurrences of 60 s and 120 s average to 90.
        var processIds = processes.Select(process => process.Id);
        var rows = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId
                && processIds.Contains(occurrence.EpisodeProcessId))
            .Select(occurrence => new
            {
                occurrence.EpisodeProcessId,
                occurrence.StartTs,
                occurrence.EndTs,
            })
            .ToListAsync(cancellationToken);
        return rows
            .GroupBy(row => row.EpisodeProcessId)
            .ToDictionary(
                group => group.Key,
                group => group.Average(row => (row.EndTs - row.StartTs).TotalSeconds));
    }

    /// <summary>
    /// This is an exact, case-sensitive match, unlike the case-insensitive direction check in
    /// IsDescending.
    /// </summary>
    private static bool SortsByAverageDuration(string sortField) =>
        string.Equals(sortField, "avgDurationS", StringComparison.Ordinal);

    /// <summary>
    /// Sorting happens in memory because the average is not a stored column. A process missing from
    /// the map sorts as 0. Ties always break by LocalId ascending, whatever the direction.
    /// </summary>
    private static IEnumerable<EpisodeProcessRecord> OrderByAverageDuration(
        IReadOnlyCollection<EpisodeProcessRecord> processes,
        IReadOnlyDictionary<int, double> averageDurations,
        bool descending)
    {
        return descending
            ? processes
                .OrderByDescending(process => averageDurations.GetValueOrDefault(process.Id))
                .ThenBy(process => process.LocalId)
            : processes
                .OrderBy(process => averageDurations.GetValueOrDefault(process.Id))
                .ThenBy(process => process.LocalId);
    }

    /// <summary>
    /// Any value other than "asc" in any casing, including an empty string, means descending.
    /// </summary>
    private static bool IsDescending(string sortDir) =>
        !string.Equals(sortDir, "asc", StringComparison.OrdinalIgnoreCase);

    private static IOrderedQueryable<EpisodeProcessRecord> ApplyOrder(
        IQueryable<EpisodeProcessRecord> query,
        string sortField,
        bool descending)
    {
        // An unrecognized field falls back to AutomationPotential descending and ignores the
        // requested direction. The caller appends the LocalId tiebreaker.
        return sortField switch
        {
            "name" => Order(query, process => process.LlmName!, descending),
            "support" => Order(query, process => process.Support, descending),
            "distinctDays" => Order(query, process => process.DistinctDays, descending),
            "coherence" => Order(query, process => process.Coherence, descending),
            "avgLen" => Order(query, process => process.AvgLen, descending),
            "coreSize" => Order(query, process => process.CoreSize, descending),
            "objectType" => Order(query, process => process.ObjectType, descending),
            "automationPotential" => Order(query, process => process.AutomationPotential, descending),
            _ => query.OrderByDescending(process => process.AutomationPotential),
        };
    }

    /// <summary>
    /// Taking an Expression rather than a delegate keeps the ordering translatable into SQL.
    /// </summary>
    private static IOrderedQueryable<EpisodeProcessRecord> Order<TKey>(
        IQueryable<EpisodeProcessRecord> query,
        System.Linq.Expressions.Expression<Func<EpisodeProcessRecord, TKey>> keySelector,
        bool descending)
        => descending ? query.OrderByDescending(keySelector) : query.OrderBy(keySelector);

    /// <summary>
    /// Maps a theme LocalId to its name, falling back to a label with the local id.
    /// ToDictionaryAsync throws if two themes of the run share a LocalId.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, string>> ThemeNamesAsync(int runId, CancellationToken cancellationToken)
    {
        return await _context.ProcessThemes
            .Where(theme => theme.RunId == runId)
            .ToDictionaryAsync(
                theme => theme.LocalId,
                theme => theme.LlmName ?? $"Тема {theme.LocalId}",
                cancellationToken);
    }

    /// <summary>
    /// ThemeName is null when the process has no theme or its theme id is missing from the map.
    /// </summary>
    private static ProcessListItemDto ToListItem(
        EpisodeProcessRecord process,
        int performersCount,
        IReadOnlyList<string> performerNames,
        double avgDurationS,
        IReadOnlyDictionary<int, string> themeNames)
    {
        return new ProcessListItemDto(
            LocalId: process.LocalId,
            Name: process.LlmName ?? $"Процесс {process.LocalId}",
            ObjectType: process.ObjectType,
            AutomationPotential: process.AutomationPotential,
            Support: process.Support,
            DistinctDays: process.DistinctDays,
            Coherence: process.Coherence,
            AvgLen: process.AvgLen,
            CoreSize: process.CoreSize,
            Flow: process.Flow,
            PerformersCount: performersCount,
            PerformerNames: performerNames,
            AvgDurationS: avgDurationS,
            ThemeLocalId: process.ThemeLocalId,
            ThemeName: process.ThemeLocalId.HasValue
                ? themeNames.GetValueOrDefault(process.ThemeLocalId.Value)
                : null);
    }

    /// <summary>
    /// Filters are composed in this order: department and recorder, the allowed-department set,
    /// theme, then name search. The total is counted before paging. Performer data is then fetched
    /// only for the returned page.
    /// </summary>
    public async Task<PagedResultDto<ProcessListItemDto>> GetListAsync(
        string department,
        int skip,
        int take,
        string? search,
        string sortField,
        string sortDir,
        CancellationToken cancellationToken,
        int? recorderId = null,
        int? themeLocalId = null,
        IReadOnlySet<string>? allowedDepartments = null)
    {
        int? run = await CurrentEpochRunIdAsync(cancellationToken);
        // With no selected run, the result is an empty page with a total of 0.
        if (run is null)
            return new PagedResultDto<ProcessListItemDto>(new List<ProcessListItemDto>(), 0);

        // A null result from the resolver means FilteredProcesses applies no department narrowing.
        string? filter = DepartmentFilter.Resolve(department);
        var query = FilteredProcesses(run.Value, filter, recorderId);
        if (allowedDepartments is not null)
        {
            var idsAllowed = AllowedDepartmentProcessIds(_context, run.Value, allowedDepartments);
            query = query.Where(process => idsAllowed.Contains(process.Id));
        }
        if (themeLocalId is int themeFilter)
            query = query.Where(process => process.ThemeLocalId == themeFilter);
        // The term is trimmed before matching, and processes with a null name never match a
        // search.
        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            query = query.Where(process => process.LlmName != null && process.LlmName.Contains(term));
        }

        // Counts every filtered process, not just the page, so the client can compute page counts.
        int total = await query.CountAsync(cancellationToken);
        // Averages cover the whole filtered set because sorting by average duration must rank
        // every row before paging.
        var averageDurations = await AverageDurationsAsync(run.Value, query, cancellationToken);
        // When sorting by average duration, all filtered rows are loaded and paged in memory;
        // otherwise the database sorts and pages. With skip 20 and take 10, rows 21 to 30 of the
        // ordering are returned. The LocalId ThenBy keeps pages stable when sort keys tie.
        List<EpisodeProcessRecord> items = SortsByAverageDuration(sortField)
            ? OrderByAverageDuration(
                    await query.ToListAsync(cancellationToken),
                    averageDurations,
                    IsDescending(sortDir))
                .Skip(skip)
                .Take(take)
                .ToList()
            : await ApplyOrder(query, sortField, IsDescending(sortDir))
                .ThenBy(process => process.LocalId)
                .Skip(skip)
                .Take(take)
                .ToListAsync(cancellationToken);
        // Only the ids on this page are used, so the performer queries below stay bounded by take.
        var processDbIds = items.Select(process => process.Id).ToList();

        // Produces distinct (process, recorder) pairs; traces without a recorder are dropped.
        var pairs = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == run.Value && processDbIds.Contains(occurrence.EpisodeProcessId))
            .Join(
                _context.TraceTimes.Where(trace => trace.RunId == run.Value && trace.RecorderId != null),
                occurrence => occurrence.TraceId,
                trace => trace.TraceId,
                (occurrence, trace) => new { occurrence.EpisodeProcessId, RecorderId = trace.RecorderId!.Value })
            .Distinct()
            .ToListAsync(cancellationToken);

        // Recorder ids are deduplicated across the whole page so the resolver is called once.
        var recorderIds = pairs.Select(pair => pair.RecorderId).Distinct().ToList();
        var recorderNames = await _nameResolver.ResolveAsync(recorderIds, cancellationToken);

        // Unknown recorders get the resolver's fallback name. Distinct removes repeated display
        // names, and the list is capped at 50 names.
        var namesByProcess = pairs
            .GroupBy(pair => pair.EpisodeProcessId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<string>)group
                    .Select(pair => recorderNames.TryGetValue(pair.RecorderId, out var resolved) ? resolved.Item1 : RecorderNameResolver.Fallback(pair.RecorderId))
                    .Distinct()
                    .Take(50)
                    .ToList());

        // Counts distinct recorder ids per process without the 50 cap, so the count can exceed the
        // length of the names list.
        var performerCountMap = pairs
            .GroupBy(pair => pair.EpisodeProcessId)
            .ToDictionary(group => group.Key, group => group.Count());

        // Theme names are loaded for the whole run, not just the themes used on this page.
        var themeNames = await ThemeNamesAsync(run.Value, cancellationToken);

        // Processes with no recorder pairs get a performer count of 0 and an empty name list.
        var mapped = items.Select(process => ToListItem(
            process,
            performerCountMap.GetValueOrDefault(process.Id),
            namesByProcess.GetValueOrDefault(process.Id, new List<string>()),
            averageDurations.GetValueOrDefault(process.Id),
            themeNames)).ToList();

        return new PagedResultDto<ProcessListItemDto>(mapped, total);
    }

    /// <summary>
    /// Applies no recorder filter. Returns null when no run is selected or when the localId is not
    /// visible under the department and allowed-department filters.
    /// </summary>
    public async Task<ProcessDetailsDto?> GetDetailsAsync(
        int localId,
        string department,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? allowedDepartments = null)
    {
        int? run = await CurrentEpochRunIdAsync(cancellationToken);
        if (run is null) return null;
        string? filter = DepartmentFilter.Resolve(department);
        var query = FilteredProcesses(run.Value, filter);
        if (allowedDepartments is not null)
        {
            var idsAllowed = AllowedDepartmentProcessIds(_context, run.Value, allowedDepartments);
            query = query.Where(process => idsAllowed.Contains(process.Id));
        }
        var process = await query.FirstOrDefaultAsync(item => item.LocalId == localId, cancellationToken);
        if (process is null) return null;

        // Loads every occurrence of the process joined with its trace's recorder, date and
        // department; these rows feed the average, performers and activity days below.
        var occurrences = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == run && occurrence.EpisodeProcessId == process.Id)
            .Join(
                _context.TraceTimes.Where(t => t.RunId == run),
                occurrence => occurrence.TraceId,
                t => t.TraceId,
                (occurrence, t) => new
                {
                    t.RecorderId,
                    t.TraceDate,
                    t.Department,
                    occurrence.StartTs,
                    occurrence.EndTs,
                })
            .ToListAsync(cancellationToken);
        // Guards the empty case, because LINQ's Average throws on an empty sequence.
        double avgDurationS = occurrences.Count > 0
            ? occurrences.Average(row => (row.EndTs - row.StartTs).TotalSeconds)
            : 0;

        // Null recorders are excluded here and again in the grouping below.
        var recorderIds = occurrences.Where(row => row.RecorderId is not null).Select(row => row.RecorderId!.Value).Distinct().ToList();
        var names = await _nameResolver.ResolveAsync(recorderIds, cancellationToken);

        var performers = occurrences
            .Where(row => row.RecorderId is not null)
            .GroupBy(row => row.RecorderId!.Value)
            .Select(group =>
            {
                // The fallback tuple has the same shape as the resolver's entries, with a null
                // second item.
                var resolved = names.TryGetValue(group.Key, out var known)
                    ? known
                    : (RecorderNameResolver.Fallback(group.Key), (string?)null);
                // Takes the first non-null department among this recorder's rows.
                var dept = group.Select(item => item.Department).FirstOrDefault(value => value is not null);
                // SessionsCount is the number of occurrence rows for this recorder, which also
                // drives the descending order.
                return new PerformerDto(group.Key, resolved.Item1, dept, group.Count());
            })
            .OrderByDescending(performer => performer.SessionsCount)
            .ToList();

        // One entry per trace date with its occurrence count, sorted ascending; rows without a
        // date are skipped.
        var activityDays = occurrences
            .Where(row => row.TraceDate is not null)
            .GroupBy(row => row.TraceDate!.Value)
            .Select(group => new DayCountDto(group.Key, group.Count()))
            .OrderBy(item => item.Date)
            .ToList();

        List<List<string>> examples;
        if (!string.IsNullOrWhiteSpace(process.ExamplesJson))
        {
            // A JSON literal null deserializes to null and is replaced by an empty list. Malformed
            // JSON is not caught here.
            examples = JsonConvert.DeserializeObject<List<List<string>>>(process.ExamplesJson) ?? new List<List<string>>();
        }
        else
        {
            examples = new List<List<string>>();
        }

        List<VariantSequenceDto> variantSequences;
        if (!string.IsNullOrWhiteSpace(process.VariantSequencesJson))
        {
            // A row whose sequence is missing becomes an empty sequence, and its repetition_total
            // keeps the default of 0 when absent.
            var rows = JsonConvert.DeserializeObject<List<VariantRow>>(process.VariantSequencesJson)
                ?? new List<VariantRow>();
            variantSequences = rows
                .Select(row => new VariantSequenceDto(
                    (IReadOnlyList<string>)(row.sequence ?? new List<string>()),
                    row.repetition_total))
                .ToList();
        }
        else
        {
            variantSequences = new List<VariantSequenceDto>();
        }

        var themeNames = await ThemeNamesAsync(run.Value, cancellationToken);

        // Unlike the list view, performer names here are not capped at 50, and the count equals
        // the performers list length.
        return new ProcessDetailsDto(
            ToListItem(
                process,
                performers.Count,
                performers.Select(performer => performer.EmployeeName).ToList(),
                avgDurationS,
                themeNames),
            variantSequences,
            examples,
            performers,
            activityDays);
    }

    /// <summary>
    /// Ordered operation sequence of one episode-process occurrence of the current
    /// run. The occurrence must belong to the run and, under a department policy,
    /// to an allowed-department trace.
    /// </summary>
    public async Task<IReadOnlyList<OccurrenceOperationDto>?> GetOccurrenceOperationsAsync(
        int procOccId,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? allowedDepartments = null)
    {
        int? run = await CurrentEpochRunIdAsync(cancellationToken);
        // Null means no selected run. Later nulls mean the occurrence is unknown or not allowed,
        // so callers cannot tell these cases apart.
        if (run is null) return null;

        // Occurrence row scoped by run.
        var occurrence = await _context.EpisodeProcessOccurrences
            .Where(item => item.RunId == run && item.Id == procOccId)
            .Select(item => new { item.TraceId, item.StartTs, item.EndTs })
            .FirstOrDefaultAsync(cancellationToken);
        // An id that exists only in another run is treated as not found.
        if (occurrence is null) return null;

        // Applies the same empty-department rule as AllowedDepartmentProcessIds. A missing trace
        // row also rejects the request.
        if (allowedDepartments is not null)
        {
            var trace = await _context.TraceTimes
                .Where(item => item.RunId == run && item.TraceId == occurrence.TraceId)
                .Select(item => new { item.Department })
                .FirstOrDefaultAsync(cancellationToken);
            if (trace is null || !(string.IsNullOrEmpty(trace.Department)
                ? allowedDepartments.Contains("NO_DEPARTMENT")
                : allowedDepartments.Contains(trace.Department)))
                return null;
        }

        // Timestamp-window containment onto run-scoped trace operation records;
        // operation lookup on the run's own catalog, ordered by start time.
        var occurrences = await _context.TraceOperations
            .Where(record => record.RunId == run
                && record.TraceId == occurrence.TraceId
                && record.StartTs >= occurrence.StartTs
                && record.EndTs <= occurrence.EndTs)
            .Join(
                _context.Operations.Where(operation => operation.RunId == run),
                record => record.OperationId,
                operation => operation.Id,
                (record, operation) => new
                {
                    operation.LocalId,
                    operation.LlmName,
                    record.StartTs,
                    record.EndTs,
                    record.App,
                    record.TraceId,
                    record.OccurrenceIndex,
                })
            .OrderBy(row => row.StartTs)
            .ToListAsync(cancellationToken);

        // A trace id that does not parse as an integer is reported as 0. Unnamed operations get a
        // label with their local id.
        return occurrences
            .Select(row => new OccurrenceOperationDto(
                LocalId: row.LocalId,
                Name: row.LlmName ?? $"Операция {row.LocalId}",
                App: row.App,
                StartIso: ToIso(row.StartTs),
                DurMin: ToDurMin(row.StartTs, row.EndTs),
                TraceId: int.TryParse(row.TraceId, out int parsedTraceId) ? parsedTraceId : 0,
                OccurrenceIndex: row.OccurrenceIndex))
            .ToList();
    }
    /// <summary>
    /// Property names match the snake_case keys in VariantSequencesJson so that Newtonsoft binds
    /// them without attributes.
    /// </summary>
    private sealed class VariantRow
    {
        public List<string>? sequence { get; set; }
        public int repetition_total { get; set; }
    }
}
